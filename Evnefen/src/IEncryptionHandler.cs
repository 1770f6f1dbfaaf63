/*
 * Encrypts and decrypts single messages or frame lists; the frame-list forms report failure by
 * returning false.
 */
namespace Evnefen
{
    using System.Collections.Generic;

    internal interface IEncryptionHandler
    {
        byte[] Wrap(byte[] message);

        byte[] Unwrap(byte[] message);

        bool TryWrap(byte[][] frames, int startIndex);

        bool TryUnwrap(List<byte[]> frames);
    }
}
