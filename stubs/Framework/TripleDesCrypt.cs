// Stand-in for the maker's framework encryption helper: Triple-DES through
// System.Security.Cryptography, the key derived from the given key text by MD5.
using System;
using System.Security.Cryptography;
using System.Text;

namespace QuaveVio.Framework.Security.Encryption
{
    public static class TripleDesCrypt
    {
        public static string Encrypt(string value, string key)
        {
            using (var des = Create(key))
            using (var encryptor = des.CreateEncryptor())
            {
                byte[] data = Encoding.UTF8.GetBytes(value);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(data, 0, data.Length));
            }
        }

        public static string Decrypt(string value, string key)
        {
            using (var des = Create(key))
            using (var decryptor = des.CreateDecryptor())
            {
                byte[] data = Convert.FromBase64String(value);
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 0, data.Length));
            }
        }

        private static TripleDESCryptoServiceProvider Create(string key)
        {
            using (var md5 = new MD5CryptoServiceProvider())
            {
                return new TripleDESCryptoServiceProvider
                {
                    Key = md5.ComputeHash(Encoding.UTF8.GetBytes(key)),
                    Mode = CipherMode.ECB,
                    Padding = PaddingMode.PKCS7
                };
            }
        }
    }
}
