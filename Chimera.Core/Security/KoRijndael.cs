using System;
using System.Security.Cryptography;
using System.Text;

namespace Chimera.Core.Security
{
    /// <summary>
    /// Rijndael (AES) cipher for strings: the text is encrypted to base64 and back
    /// </summary>
    public class KoRijndael
    {
        readonly Aes m_cipher = Aes.Create();

        /// <summary>
        /// The key, set straight into the cipher: a size other than 16, 24 or 32 bytes throws
        /// </summary>
        public byte[] Key
        {
            get { return m_cipher.Key; }
            set { m_cipher.Key = value; }
        }

        /// <summary>
        /// The initialization vector, set straight into the cipher: a size other than 16 bytes throws
        /// </summary>
        public byte[] IV
        {
            get { return m_cipher.IV; }
            set { m_cipher.IV = value; }
        }

        public string Encrypt(string plainText)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(plainText);
            using (var encryptor = m_cipher.CreateEncryptor())
            {
                return Convert.ToBase64String(encryptor.TransformFinalBlock(bytes, 0, bytes.Length));
            }
        }

        public string Decrypt(string cipherText)
        {
            byte[] bytes = Convert.FromBase64String(cipherText);
            using (var decryptor = m_cipher.CreateDecryptor())
            {
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(bytes, 0, bytes.Length));
            }
        }
    }

    public static class KoCryptography
    {
        /// <summary>
        /// The cipher used to encrypt saved data, or null to save it unencrypted
        /// </summary>
        public static KoRijndael encryptor;
        /// <summary>
        /// The cipher used to decrypt saved data, or null when it is not encrypted
        /// </summary>
        public static KoRijndael decryptor;
    }
}
