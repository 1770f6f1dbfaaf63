/*
 * Encrypts and decrypts byte messages with AES in GCM mode under one fixed key, using
 * BouncyCastle. Encrypt draws a fresh random 16-byte IV for each message and returns the IV
 * followed by the ciphertext and a 128-bit tag. Decrypt reads that same layout back, so both ends
 * must share the key and this format.
 */
using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Paddings;

namespace Evnefen
{
    /// <summary>AES and initialization vector</summary>
    internal class AesCryptography : IDisposable
    {
        private readonly byte[] key;
        const int initializationVectorSize = 16; // for Aes
        const int macBitSize = 128;
        
        private RNGCryptoServiceProvider random;

        public AesCryptography(byte[] key)
        {
            this.key = key;
            random = new RNGCryptoServiceProvider();
        }

        public byte[] Encrypt(byte[] message)
        {
            // A new random IV is drawn on every call, because GCM must not reuse an IV under the
            // same key.
            var iv = new byte[initializationVectorSize];
            random.GetBytes(iv);

            var cipher = new GcmBlockCipher(new AesFastEngine());
            var parameters = new AeadParameters(new KeyParameter(key), macBitSize, iv);
            cipher.Init(true, parameters);
            
            // GetOutputSize adds the 16-byte tag, so a 10-byte message gives 16 + 10 + 16 = 42
            // bytes, with the IV in the first 16.
            var cipherText = new byte[cipher.GetOutputSize(message.Length) + initializationVectorSize];

            Array.Copy(iv, cipherText, initializationVectorSize);

            var length = cipher.ProcessBytes(message, 0, message.Length, cipherText, initializationVectorSize);
            cipher.DoFinal(cipherText, initializationVectorSize + length);

            return cipherText;
        }

        public byte[] Decrypt(byte[] encryptedMessage)
        {
            byte[] iv = new byte[initializationVectorSize];

            // Input shorter than 16 bytes makes this Array.Copy throw an ArgumentException.
            Array.Copy(encryptedMessage, iv, initializationVectorSize);

            var cipher = new GcmBlockCipher(new AesFastEngine());
            var parameters = new AeadParameters(new KeyParameter(key), macBitSize, iv);
            cipher.Init(false, parameters);

            // In decryption GetOutputSize drops the tag, so the 42-byte example gives a 10-byte
            // buffer.
            var plainText = new byte[cipher.GetOutputSize(encryptedMessage.Length - initializationVectorSize)];

            var length = cipher.ProcessBytes(encryptedMessage, initializationVectorSize,
                encryptedMessage.Length - initializationVectorSize, plainText, 0);
            // DoFinal checks the tag and throws InvalidCipherTextException if the key, IV or data
            // don't match, so altered input returns no plaintext.
            cipher.DoFinal(plainText, length);

            return plainText;
        }

        public void Dispose()
        {
            random?.Dispose();
            random = null;
        }
    }
}
