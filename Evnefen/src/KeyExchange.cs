/*
 * Creates a fresh ECDH key pair on the secp256r1 curve for each instance and publishes its public
 * key DER-encoded. SharedSecretKey combines the other side's public key with this private key and
 * returns a key of the requested length.
 */
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using System;

namespace Evnefen
{
    class KeyExchange
    {
        public readonly byte[] PublicKey;

        readonly IBasicAgreement keyAgreement;

        public KeyExchange()
        {
            var keyPairGenerator = GeneratorUtilities.GetKeyPairGenerator("ECDH");
            var curve = SecNamedCurves.GetByName("secp256r1");
            ECDomainParameters parameters = new ECDomainParameters(curve.Curve, curve.G, curve.N, curve.H, curve.GetSeed());
            keyPairGenerator.Init(new ECKeyGenerationParameters(parameters, new SecureRandom()));
            AsymmetricCipherKeyPair keyPair = keyPairGenerator.GenerateKeyPair();

            // Encoded as DER SubjectPublicKeyInfo, the form that PublicKeyFactory.CreateKey on the
            // other side parses.
            PublicKey = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(keyPair.Public).GetDerEncoded();
            keyAgreement = AgreementUtilities.GetBasicAgreement("ECDH");
            keyAgreement.Init(keyPair.Private);
        }

        public byte[] SharedSecretKey(byte[] otherPartyPublicKey, byte keyLength)
        {
            // ToByteArrayUnsigned drops leading zero bytes, so the 32-byte agreement value can
            // come out shorter.
            var sharedSecret = keyAgreement.CalculateAgreement(PublicKeyFactory.CreateKey(otherPartyPublicKey)).ToByteArrayUnsigned();
            int padLen = 32 - sharedSecret.Length; // If the shared secret is less than 256 bits long, it must be zero-padded before it is input to the KDF (Section 6.3.1, p. 14)
            var padded = new byte[keyLength];
            // Leading zeros come back as padding. For a 31-byte secret and keyLength 32, padLen is
            // 1 and 31 bytes land at offset 1. For a 32-byte secret and keyLength 16, only the
            // first 16 bytes are kept.
            Array.Copy(sharedSecret, 0, padded, padLen, keyLength - padLen);
            return padded;
        }
    }
}
