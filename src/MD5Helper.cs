/*
 * Hashes a string with MD5 and returns the 16-byte digest as 32 lower-case hex characters. The
 * text is turned into bytes with GB2312 unless the caller passes an encoding, so the same text
 * hashed under two encodings gives different results.
 */
using System.Text;
using System.Security.Cryptography;


namespace SelmeVio.Support.CommonAPI
{
    /// <summary>
    /// MD5哈希加密算法  用于：文件空值校验算等。
    /// </summary>
    public class MD5Helper
    {
        #region 私有构造 - Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        private MD5Helper()
        {
        }
        #endregion

        #region 加密 - Encrypt_MD5

        /// <summary>
        /// 哈希加密算法 使用MD5默认为GB2312
        /// </summary>
        public static string Encrypt_MD5(string AppKey)
        {
            MD5 md = new MD5CryptoServiceProvider();

            // 对字符串进行转换
            byte[] bs = Encoding.GetEncoding("gb2312").GetBytes(AppKey);

            // 进行哈希计算
            byte[] hs = md.ComputeHash(bs);

            // 对结果转换并输出
            StringBuilder sb = new StringBuilder(32);
            for (int i = 0; i < hs.Length; i++)
            {
                // The "x" format drops a leading zero, and PadLeft puts it back: byte 0x0a gives
                // "a", then "0a".
                sb.Append(hs[i].ToString("x").PadLeft(2, '0'));
            }
            return sb.ToString();
        }

        /// <summary>
        /// 使用指定编码加密
        /// </summary>
        /// <param name="AppKey">待加密字符串</param>
        /// <param name="encoding">编码方案</param>
        /// <returns>加密后的哈希值</returns>
        public static string Encrypt_MD5(string AppKey, Encoding encoding)
        {
            // A null AppKey or a null encoding throws.
            MD5 md = new MD5CryptoServiceProvider();

            // 对字符串进行转换
            byte[] bs = encoding.GetBytes(AppKey);

            // 进行哈希计算
            byte[] hs = md.ComputeHash(bs);

            // 对结果转换并输出
            StringBuilder sb = new StringBuilder(32);
            for (int i = 0; i < hs.Length; i++)
            {
                sb.Append(hs[i].ToString("x").PadLeft(2, '0'));
            }
            return sb.ToString();
        }
        #endregion


    }
}
