/*
 * Encrypts and decrypts whole byte arrays with DES under one fixed key held in the class, so
 * anything Encrypt produced can be read by Decrypt. Each call builds a new provider and transforms
 * the full input in a single TransformFinalBlock.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Configuration
{
    public class DesCryptography
    {
        private static readonly Byte[] key = new Byte[] { 0x01, 0x23, 0x45, 0x67, 0x89, 0xAB, 0xCD, 0xEF };
        private static readonly Byte[] initializationVector = Encoding.UTF8.GetBytes("fspooler");

        public static byte[] Encrypt(byte[] bytes)
        {
            var cryptoProvider = new DESCryptoServiceProvider
            {
                Mode = CipherMode.ECB,
                Key = key,
                IV = initializationVector
            };
            using (var crypt = cryptoProvider.CreateEncryptor(cryptoProvider.Key, cryptoProvider.IV))
            {
                // The default PKCS7 padding rounds output up to a multiple of 8 bytes. For
                // example, 10 bytes in give 16 out, and 16 give 24.
                return crypt.TransformFinalBlock(bytes, 0, bytes.Length);
            }
        }


        public static byte[] Decrypt(byte[] bytes)
        {
            var cryptoProvider = new DESCryptoServiceProvider
            {
                Mode = CipherMode.ECB,
                Key = key,
                IV = initializationVector
            };
            using (var crypt = cryptoProvider.CreateDecryptor(cryptoProvider.Key, cryptoProvider.IV))
            {
                return crypt.TransformFinalBlock(bytes, 0, bytes.Length);
            }
        }
    }
}
