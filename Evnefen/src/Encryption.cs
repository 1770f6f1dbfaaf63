/*
 * Encryption modes; each AES value equals its key length in bytes, 16 or 32.
 */
namespace Evnefen
{
    public enum Encryption
    {
        Plain = 0,
        Aes128 = 16,
        Aes256 = 32,
    }
}
