/*
 * Runs the server side of the handshake. Hello must name protocol "session" version "1" and is
 * answered with Welcome carrying the configured security protocol. Handshake then picks that
 * protocol's stage sequence. The plain sequence answers Success with no encryption. The
 * symmetric-key sequence signs the client's nonce and sends the certificate chain, then verifies
 * the client's chain and its signature over the server nonce. It finally trades signed public keys
 * to derive the shared key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Evnefen
{
    internal class ServerHandshakeProtocol : HandshakeProtocol
    {
        /// <summary>
        /// Both sequences are iterators, so storing them runs none of their code. Loading the
        /// certificate, making the nonce and setting EncryptionHandler happen only when
        /// StartHandshakeReply enumerates the chosen one.
        /// </summary>
        private readonly Dictionary<SecurityProtocol, IEnumerable<HandshakeStage>> protocols = new Dictionary<SecurityProtocol, IEnumerable<HandshakeStage>>();

        public ServerHandshakeProtocol(SecuritySettings settings) : base(settings)
        {
            this.protocols[SecurityProtocol.symmetricKey] = this.SecureHandshake();
            this.protocols[SecurityProtocol.plain] = this.PlainHandshake();
            this.handshakeStages.Add(new HandshakeStage(SessionMessages.Bytes(SessionMessage.Hello), this.HelloReply));
            this.handshakeStages.Add(new HandshakeStage(SessionMessages.Bytes(SessionMessage.Handshake), this.StartHandshakeReply));
        }

        private byte[][] HelloReply(List<byte[]> frames)
        {
            // A message with fewer than two frames throws from the indexer.
            if (!frames[0].IsEqual(name) || !frames[1].IsEqual(version))
                throw new HandshakeMismatch(string.Format("Handshake protocol [{0}] version [{1}] is not supported.", Extensions.FrameString(frames[0]), Extensions.FrameString(frames[1])));
            return new byte[2][]
            {
        SessionMessages.Bytes(SessionMessage.Welcome),
        this.settings.Protocol.ToString().Bytes()
            };
        }

        private byte[][] StartHandshakeReply(List<byte[]> frames)
        {
            this.Name = frames.Pop().String();
            SecurityProtocol selectedProtocol;
            // Only the configured protocol is accepted, even if the name parses to another defined
            // value.
            if (!Enum.TryParse(this.Name, out selectedProtocol) || selectedProtocol != this.settings.Protocol)
                throw new SecurityException(string.Format("Security protocol [{0}] requested by client is not supported, only [{1}] is supported.", this.Name, this.settings.Protocol));
            // The first stage of the chosen sequence answers this same Handshake message, so its
            // empty expected type is never checked. Only the later stages are appended: none for
            // plain, two Response stages for secure.
            List<HandshakeStage> stages = this.protocols[selectedProtocol].ToList();
            HandshakeStage firstStage = stages.Pop();
            this.handshakeStages.AddRange(stages);
            return firstStage.GetReply(frames);
        }

        private IEnumerable<HandshakeStage> PlainHandshake()
        {
            this.EncryptionHandler = new NoEncryptionHandler();
            yield return new HandshakeStage(new byte[0], _ => new byte[1][]
            {
        SessionMessages.Bytes(SessionMessage.Success)
            });
        }

        private IEnumerable<HandshakeStage> SecureHandshake()
        {
            HandshakeProtocol.logger.Trace(string.Format("Loading certificate chain for server certificate with thumbprint {0}.", this.settings.CertificateThumbprint));
            HandshakeProtocol.HandshakeData serverHandshake = new HandshakeProtocol.HandshakeData()
            {
                Chain = Security.GetVerifiedCertificateChain(this.settings.CertificateStoreName, this.settings.CertificateThumbprint)
            };
            // The leaf certificate's private key must be an RSACryptoServiceProvider for this cast
            // to succeed.
            serverHandshake.PrivateKey = (RSACryptoServiceProvider) serverHandshake.Chain.ChainElements[0].Certificate.PrivateKey;
            // A fresh random 16-byte nonce for each handshake; the client must sign it in its
            // first Response.
            serverHandshake.Nonce = new byte[16];
            using (RNGCryptoServiceProvider cryptoServiceProvider = new RNGCryptoServiceProvider())
                cryptoServiceProvider.GetBytes(serverHandshake.Nonce);
            // The stage lambdas share these two objects, which carry nonces, keys and the key
            // exchange from stage to stage.
            HandshakeProtocol.HandshakeData clientHandshake = new HandshakeProtocol.HandshakeData();
            yield return new HandshakeStage(new byte[0], nonceFrames => ServerHandshakeProtocol.NonceSignature(nonceFrames, clientHandshake, serverHandshake));
            yield return new HandshakeStage(SessionMessages.Bytes(SessionMessage.Response), certificateFrames => ServerHandshakeProtocol.CertificateValidation(certificateFrames, clientHandshake, serverHandshake));
            yield return new HandshakeStage(SessionMessages.Bytes(SessionMessage.Response), keyExchangeFrames => this.KeyExchange(keyExchangeFrames, clientHandshake, serverHandshake));
        }

        private static byte[][] NonceSignature(List<byte[]> nonceFrames, HandshakeProtocol.HandshakeData clientHandshake, HandshakeProtocol.HandshakeData serverHandshake)
        {
            HandshakeProtocol.logger.Trace("Signing client nonce and server certificate chain.");
            clientHandshake.Nonce = nonceFrames[0];
            // Reply layout: Challenge, the signature over the client nonce, each chain certificate
            // in order, then the server nonce. For example, a 3-certificate chain gives 6 frames
            // with the nonce at index 5.
            byte[][] reply = new byte[serverHandshake.Chain.ChainElements.Count + 3][];
            reply[0] = SessionMessages.Bytes(SessionMessage.Challenge);
            reply[1] = serverHandshake.PrivateKey.SignData(clientHandshake.Nonce, "SHA256");
            for (int index = 0; index < serverHandshake.Chain.ChainElements.Count; ++index)
                reply[index + 2] = serverHandshake.Chain.ChainElements[index].Certificate.RawData;
            reply[reply.Length - 1] = serverHandshake.Nonce;
            return reply;
        }

        private static byte[][] CertificateValidation(List<byte[]> certificateFrames, HandshakeProtocol.HandshakeData clientHandshake, HandshakeProtocol.HandshakeData serverHandshake)
        {
            HandshakeProtocol.logger.Trace("Verifying client certificate chain and nonce signature.");
            certificateFrames.Remove(serverHandshake.Nonce);
            // The returned client public key is kept to check the signature in the final stage.
            clientHandshake.PublicKey = Security.VerifyRemoteCertificateAndSignature(certificateFrames, serverHandshake.Nonce, certificateFrames.Pop(), "");
            HandshakeProtocol.logger.Trace("Client certificate chain and nonce signature verified, starting key exchange.");
            serverHandshake.KeyExchange = new KeyExchange();
            byte[] publicKey = serverHandshake.KeyExchange.PublicKey;
            // Signing the ephemeral key together with the client nonce binds it to this handshake.
            byte[] publicKeySignature = serverHandshake.PrivateKey.SignData(publicKey.Append(clientHandshake.Nonce), "SHA256");
            return new byte[3][]
            {
        SessionMessages.Bytes(SessionMessage.Challenge),
        publicKeySignature,
        publicKey
            };
        }

        private byte[][] KeyExchange(List<byte[]> keyExchangeFrames, HandshakeProtocol.HandshakeData clientHandshake, HandshakeProtocol.HandshakeData serverHandshake)
        {
            // Frame 0 is the client's signature and frame 1 its ephemeral public key. The
            // signature must cover that key followed by the server nonce.
            byte[] clientPublicKey = keyExchangeFrames[1];
            if (!clientHandshake.PublicKey.VerifyData(clientPublicKey.Append(serverHandshake.Nonce), "SHA256", keyExchangeFrames[0]))
                throw new SecurityException("Invalid session key signature.");
            // The shared secret comes from the client's public key and the configured Encryption
            // value cast to a byte.
            this.EncryptionHandler = new SymmetricEncryptionHandler(serverHandshake.KeyExchange.SharedSecretKey(clientPublicKey, (byte) this.settings.Encryption));
            return new byte[1][]{ SessionMessages.Bytes(SessionMessage.Success) };
        }
    }
}
