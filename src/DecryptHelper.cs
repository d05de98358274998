/*
 * Encrypts and decrypts strings with DES and carries the ciphertext as hexadecimal text. The UTF-8
 * bytes of the key serve as both the DES key and the IV. Plain text is turned into bytes with
 * Encoding.Default in both directions, so a value round-trips only when both sides use the same
 * key and the same default code page. The one-argument overloads read the key from the DecryptKey
 * app setting through AppSetHelper and fall back to a built-in key.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace SelmeVio.Support.CommonAPI
{
    /// <summary>
    /// 定义加密解密字符串的公用方法
    /// </summary>
    public class DecryptHelper
    {
        /// <summary>
        /// 解密算法
        /// </summary>
        /// <param name="pToDecrypt">要解密的字符串</param>
        /// <returns>解密字符串后的结果</returns>
        public static string Decrypt(string pToDecrypt)
        {
            // Null and empty input both give an empty string without the key being read.
            if (pToDecrypt == null || pToDecrypt == "")
            {
                return "";
            }

            // 密钥
            string sKey = AppSetHelper.GetValue("DecryptKey", "CHANGEME");

            // 实例化一个对称加密的实例
            DESCryptoServiceProvider des = new DESCryptoServiceProvider();

            // 加密字符串字节数组
            byte[] inputByteArray = new byte[pToDecrypt.Length / 2];
            // Each pair of hex digits becomes one byte, in either letter case. An odd trailing
            // character is ignored, and a non-hex pair throws FormatException.
            for (int x = 0; x < pToDecrypt.Length / 2; x++)
            {
                inputByteArray[x] = (byte)Convert.ToInt32(pToDecrypt.Substring(x * 2, 2), 16);
            }

            // 密钥的初始化
            des.Key = System.Text.Encoding.UTF8.GetBytes(sKey);
            // 加密向量的初始化
            des.IV = System.Text.Encoding.UTF8.GetBytes(sKey);

            // The decryptor uses the DESCryptoServiceProvider defaults, CBC mode with PKCS7
            // padding. The key must encode to exactly 8 bytes, or setting Key throws.
            MemoryStream ms = new MemoryStream();
            CryptoStream cs = new CryptoStream(ms, des.CreateDecryptor(),
                CryptoStreamMode.Write);

            cs.Write(inputByteArray, 0, inputByteArray.Length);
            // FlushFinalBlock strips the padding; a wrong key or damaged ciphertext usually fails
            // the padding check and throws CryptographicException.
            cs.FlushFinalBlock();

            return System.Text.Encoding.Default.GetString(ms.ToArray());

        }

        /// <summary>
        /// Overloaded method with specified key
        /// </summary>
        /// <param name="pToDecrypt">Data to decrypt</param>
        /// <param name="sKey">Key to DES</param>
        /// <returns>Decrypted data</returns>
        public static string Decrypt(string pToDecrypt, string sKey)
        {
            // Same steps as the one-argument Decrypt, but with the caller's key in place of the
            // app setting.
            if (pToDecrypt == null || pToDecrypt == "")
            {
                return "";
            }

            // 实例化一个对称加密的实例
            DESCryptoServiceProvider des = new DESCryptoServiceProvider();


            byte[] inputByteArray = new byte[pToDecrypt.Length / 2];
            for (int x = 0; x < pToDecrypt.Length / 2; x++)
            {
                inputByteArray[x] = (byte)Convert.ToInt32(pToDecrypt.Substring(x * 2, 2), 16);
            }

            // 密钥的初始化
            des.Key = System.Text.Encoding.UTF8.GetBytes(sKey);
            // 加密向量的初始化
            des.IV = System.Text.Encoding.UTF8.GetBytes(sKey);

            MemoryStream ms = new MemoryStream();
            CryptoStream cs = new CryptoStream(ms, des.CreateDecryptor(),
                CryptoStreamMode.Write);

            cs.Write(inputByteArray, 0, inputByteArray.Length);
            cs.FlushFinalBlock();

            return System.Text.Encoding.Default.GetString(ms.ToArray());

        }

        /// <summary>
        /// 加密算法
        /// </summary>
        /// <param name="pToEncrypt">要加密的字符串</param>
        /// <param name="sKey">密钥</param>
        /// <returns>加密字符串后的结果</returns>
        public static string Encrypt(string pToEncrypt, string sKey)
        {
            if (pToEncrypt == null || pToEncrypt == "")
            {
                return "";
            }

            // 实例化一个对称加密的实例
            DESCryptoServiceProvider des = new DESCryptoServiceProvider();

            // These bytes must be decoded with the same Encoding.Default when the text is
            // decrypted.
            byte[] inputByteArray = System.Text.Encoding.Default.GetBytes(pToEncrypt);

            // 密钥的初始化
            des.Key = System.Text.Encoding.UTF8.GetBytes(sKey);
            // 加密向量的初始化
            des.IV = System.Text.Encoding.UTF8.GetBytes(sKey);

            MemoryStream ms = new MemoryStream();
            CryptoStream cs = new CryptoStream(ms, des.CreateEncryptor(),
                CryptoStreamMode.Write);

            cs.Write(inputByteArray, 0, inputByteArray.Length);
            // Padding fills out the last 8-byte block, so 5 input bytes give 8 cipher bytes and 8
            // input bytes give 16.
            cs.FlushFinalBlock();

            StringBuilder ret = new StringBuilder();
            foreach (byte b in ms.ToArray())
            {
                // Two upper-case hex digits are written per byte, so 8 cipher bytes give 16
                // characters, the format Decrypt reads back.
                ret.AppendFormat("{0:X2}", b);
            }
            return ret.ToString();
        }

        /// <summary>
        /// 加密字符串
        /// </summary>
        /// <param name="pToEncrypt">要加密的字符串</param>
        /// <returns>加密的字符串</returns>
        public static string Encrypt(string pToEncrypt)
        {
            // Same key as the one-argument Decrypt: the DecryptKey app setting, or the built-in key.
            return Encrypt(pToEncrypt, AppSetHelper.GetValue("DecryptKey", "CHANGEME"));
        }
    }
}
