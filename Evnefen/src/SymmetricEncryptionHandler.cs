/*
 * Encrypts and decrypts frames with one symmetric key through AesCryptography. The Try variants
 * rewrite frames in place, and they turn any exception into a logged warning and a false result.
 */
using System;
using System.Collections.Generic;
using NLog;

namespace Evnefen
{
    internal class SymmetricEncryptionHandler : IEncryptionHandler, IDisposable
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly AesCryptography aes;

        public SymmetricEncryptionHandler(byte[] key)
        {
            this.aes = new AesCryptography(key);
        }

        public byte[] Wrap(byte[] message)
        {
            return this.aes.Encrypt(message);
        }

        public byte[] Unwrap(byte[] message)
        {
            return this.aes.Decrypt(message);
        }

        /// <summary>
        /// Frames before startIndex stay unencrypted. If one frame fails, the frames already
        /// encrypted stay replaced, so a false result can leave the array partly wrapped.
        /// </summary>
        public bool TryWrap(byte[][] frames, int startIndex)
        {
            try
            {
                for (int index = startIndex; index < frames.Length; ++index)
                    frames[index] = this.Wrap(frames[index]);
                return true;
            }
            catch (Exception ex)
            {
                SymmetricEncryptionHandler.logger.Warn(ex, "Encryption error.");
                return false;
            }
        }

        /// <summary>
        /// Decrypts every frame in place. On failure, the frames before the one that failed stay
        /// decrypted.
        /// </summary>
        public bool TryUnwrap(List<byte[]> frames)
        {
            try
            {
                for (int index = 0; index < frames.Count; ++index)
                    frames[index] = this.Unwrap(frames[index]);
                return true;
            }
            catch (Exception ex)
            {
                SymmetricEncryptionHandler.logger.Warn(ex, "Decryption error.");
                return false;
            }
        }

        public void Dispose()
        {
            this.aes?.Dispose();
        }
    }
}
