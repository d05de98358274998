using System;
using System.Text;
using System.Security.Cryptography;

namespace SelmeVio.Support.CommonAPI
{
    /// <summary>
    /// 请用此类生成公钥私钥，公钥加密后可以由私钥进行解密
    /// </summary>
    public class RSAHelper
    {
        /// <summary>
        /// 生成公钥私钥
        /// </summary>
        /// <param name="str_Public_Key">公钥</param>
        /// <param name="str_Private_Key">私钥</param>
        public static void RSA_Builder(out string str_Public_Key, out string str_Private_Key)
        {
            RSACryptoServiceProvider RSACSP = new RSACryptoServiceProvider(2048);

            // The key pair is not kept in the machine key store; it exists only in the returned
            // strings.
            RSACSP.PersistKeyInCsp = false;

            // false exports only the public parameters; true includes the private key.
            str_Public_Key = Convert.ToBase64String(RSACSP.ExportCspBlob(false));
            str_Private_Key = Convert.ToBase64String(RSACSP.ExportCspBlob(true));
        }

        /// <summary>
        /// 公钥加密
        /// </summary>
        /// <param name="str_Plain_Text">明文</param>
        /// <param name="str_Public_Key">公钥</param>
        /// <returns>密文</returns>
        public static string RSA_Encrypt(string str_Plain_Text, string str_Public_Key)
        {
            //Convert to bytes
            byte[] publicKeyBytes = Convert.FromBase64String(str_Public_Key);
            //Convert to bytes
            byte[] unicodeBytes = new UnicodeEncoding().GetBytes(str_Plain_Text);
            RSACryptoServiceProvider RSACSP = new RSACryptoServiceProvider();
            //Encrypt it with public key
            RSACSP.ImportCspBlob(publicKeyBytes);
            // PKCS#1 v1.5 padding; UTF-16 doubles the byte count, so plaintext is limited to 122
            // characters with a 2048-bit key from RSA_Builder. Any failure, including plaintext
            // that is too long, reaches the caller.
            byte[] cipherbytes = RSACSP.Encrypt(unicodeBytes, false);
            return Convert.ToBase64String(cipherbytes);
        }
        /// <summary>
        /// 私钥解密
        /// </summary>
        /// <param name="str_Cypher_Text">密文</param>
        /// <param name="str_Private_Key">私钥</param>
        /// <returns>明文</returns>
        public static string RSA_Decrypt(string str_Cypher_Text, string str_Private_Key)
        {
            //Convert to bytes
            byte[] encryptedBytes = Convert.FromBase64String(str_Cypher_Text);
            RSACryptoServiceProvider RSACSP = new RSACryptoServiceProvider();
            //Convert to bytes
            byte[] privateKeyBytes = Convert.FromBase64String(str_Private_Key);
            //Decrypt it
            RSACSP.ImportCspBlob(privateKeyBytes);
            // An invalid key or ciphertext throws, so a failure is never taken for an empty plain
            // text.
            byte[] plainbytes = RSACSP.Decrypt(encryptedBytes, false);
            // Must match the UTF-16 encoding used by RSA_Encrypt.
            return new UnicodeEncoding().GetString(plainbytes);
        }

    }
}
