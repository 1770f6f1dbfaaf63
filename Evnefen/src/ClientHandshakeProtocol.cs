/*
 * Runs the client side of the session handshake. It opens with a hello that carries the name and
 * version, then expects a welcome naming the security protocol the server chose, and appends that
 * protocol's stages. Each stage pairs an expected session message with the function that builds
 * the reply. The plain protocol ends on the next success message. The symmetric-key protocol
 * checks the server's certificate chain and nonce signature, swaps signed key-exchange public keys
 * and installs an encryption handler built on the derived shared key. Nonces and keys pass between
 * stages through two HandshakeData objects captured by the stage closures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Security.Cryptography;

namespace Evnefen
{
    /// <summary>Implements an initiator (client) part of protocol for handshaking.</summary>
    internal class ClientHandshakeProtocol : HandshakeProtocol
    {
        private readonly string serverHost;
        /// <summary>
        /// Both stage sequences are lazy iterators, so nothing in them runs until WelcomeReply
        /// enumerates the selected one.
        /// </summary>
        private readonly Dictionary<SecurityProtocol, IEnumerable<HandshakeStage>> protocols = new Dictionary<SecurityProtocol, IEnumerable<HandshakeStage>>();
        /// <summary>
        /// Holds an extra frame that a protocol appends to the handshake message; SecureHandshake's
        /// body fills it when that body is enumerated.
        /// </summary>
        private readonly Dictionary<SecurityProtocol, byte[]> initialResponse = new Dictionary<SecurityProtocol,byte[]>();

        public ClientHandshakeProtocol(SecuritySettings settings, string serverAddress) : base(settings)
        {
            if (settings.ValidateServerCertificateHost)
            {
                var host = new Uri(serverAddress).Host;
                if (host != "127.0.0.1" && host != "localhost")
                    serverHost = host;
            }
            protocols[SecurityProtocol.plain] = PlainHandshake();
            protocols[SecurityProtocol.symmetricKey] = SecureHandshake();
            InitialMessage = new[] { SessionMessages.Bytes(SessionMessage.Hello), name, version };
            handshakeStages.Add(new HandshakeStage(SessionMessages.Bytes(SessionMessage.Welcome), WelcomeReply));
        }

        private byte[][] WelcomeReply(List<byte[]> frames)
        {
            Name = frames[0].String();
            // The server's choice must parse as a SecurityProtocol and equal the configured one.
            // For example, a client configured for symmetricKey that is sent plain throws
            // SecurityException.
            if (!System.Enum.TryParse(Name, out SecurityProtocol selectedProtocol) || selectedProtocol != settings.Protocol)
                throw new SecurityException($"Security protocol [{Name}] requested by server is not supported, only [{settings.Protocol}] is supported.");
            // AddRange enumerates the iterator and so runs its body. It must come before the
            // ContainsKey check, because the symmetric-key body is what stores the client nonce in
            // initialResponse.
            handshakeStages.AddRange(protocols[selectedProtocol]);
            if (initialResponse.ContainsKey(selectedProtocol))
                return new byte[][] {SessionMessages.Bytes(SessionMessage.Handshake), Name.Bytes(), initialResponse[selectedProtocol]};
            return new byte[][] { SessionMessages.Bytes(SessionMessage.Handshake), Name.Bytes() };
        }

        private IEnumerable<HandshakeStage> PlainHandshake()
        {
            // This runs only when the plain stages are enumerated, so the handler is set only once
            // plain has been selected.
            EncryptionHandler = new NoEncryptionHandler();
            yield return new HandshakeStage(SessionMessages.Bytes(SessionMessage.Success),  _ => new byte[][] {});
        }

        private IEnumerable<HandshakeStage> SecureHandshake()
        {
            logger.Trace($"Loading certificate chain for client certificate with thumbprint {settings.CertificateThumbprint}.");
            var clientHandshake = new HandshakeData
            {
                Chain = Security.GetVerifiedCertificateChain(settings.CertificateStoreName, settings.CertificateThumbprint)
            };
            // The leaf certificate's private key must be an RSACryptoServiceProvider; otherwise
            // this cast throws InvalidCastException.
            clientHandshake.PrivateKey = (RSACryptoServiceProvider)clientHandshake.Chain.ChainElements[0].Certificate.PrivateKey;
            // This 16-byte random client nonce must be signed by the server, and it is also bound
            // into the server's key-exchange signature.
            clientHandshake.Nonce = new byte[16];
            using (RNGCryptoServiceProvider random = new RNGCryptoServiceProvider())
                random.GetBytes(clientHandshake.Nonce);
            initialResponse[SecurityProtocol.symmetricKey] = clientHandshake.Nonce;
            var serverHandshake = new HandshakeData();

            // The Challenge message is expected twice: the first carries certificates and the
            // second the key exchange. Both closures share clientHandshake and serverHandshake, so
            // the server nonce and public key found in the first stage are there for the second.
            yield return new HandshakeStage(SessionMessages.Bytes(SessionMessage.Challenge), certificateFrames =>
                CertificateValidation(certificateFrames, clientHandshake, serverHandshake));
            yield return new HandshakeStage(SessionMessages.Bytes(SessionMessage.Challenge), keyExchangeFrames =>
                KeyExchange(keyExchangeFrames, clientHandshake, serverHandshake));
            yield return new HandshakeStage(SessionMessages.Bytes(SessionMessage.Success), _ => new byte[][] { });
        }

        private byte[][] CertificateValidation(List<byte[]> certificateFrames, HandshakeData clientHandshake, HandshakeData serverHandshake)
        {
            logger.Trace("Verifying server certificate chain and nonce signature.");
            // Frame 0 is the server's signature of the client nonce, the last frame is the server
            // nonce, and the frames between are the certificate chain. With 5 frames, GetRange(1,
            // 3) takes frames 1 to 3.
            var certificates = certificateFrames.GetRange(1, certificateFrames.Count - 2);
            serverHandshake.Nonce = certificateFrames.Last();
            var nonceSignature = certificateFrames.First();
            serverHandshake.PublicKey = Security.VerifyRemoteCertificateAndSignature(certificates, clientHandshake.Nonce, nonceSignature, serverHost);
            logger.Debug("Server certificate chain and nonce signature verified, replying with client certificate chain and nonce signature.");

            var chainElements = clientHandshake.Chain.ChainElements;
            // The reply holds the Response tag, then a SHA256 signature of the server nonce made
            // with the client key, then the raw certificates in chain order starting with the
            // client's own.
            var reply = new byte[chainElements.Count + 2][];
            reply[0] = SessionMessages.Bytes(SessionMessage.Response);
            reply[1] = clientHandshake.PrivateKey.SignData(serverHandshake.Nonce, "SHA256");
            for (var i = 0; i < chainElements.Count; i++)
                reply[i + 2] = chainElements[i].Certificate.RawData;
            return reply;
        }

        private byte[][] KeyExchange(List<byte[]> keyExchangeFrames, HandshakeData clientHandshake, HandshakeData serverHandshake)
        {
            var keyExchange = new KeyExchange();
            var serverPublicKey = keyExchangeFrames[1];
            // Frame 0 must be a signature over the server's key-exchange public key (frame 1)
            // followed by the client nonce. It is checked with the public key from the verified
            // certificate, and any mismatch ends the handshake.
            if (!serverHandshake.PublicKey.VerifyData(serverPublicKey.Append(clientHandshake.Nonce), "SHA256", keyExchangeFrames[0]))
                throw new SecurityException("Invalid session key signature.");
            // The shared key is derived from the server's key-exchange public key and the
            // configured Encryption value cast to a byte.
            EncryptionHandler = new SymmetricEncryptionHandler(keyExchange.SharedSecretKey(serverPublicKey, (byte)settings.Encryption));

            // The client signs its own key-exchange public key followed by the server nonce, the
            // mirror of the check above.
            var recipientPublicKeySignature = clientHandshake.PrivateKey.SignData(
                keyExchange.PublicKey.Append(serverHandshake.Nonce), "SHA256");
            return new[] {SessionMessages.Bytes(SessionMessage.Response), recipientPublicKeySignature, keyExchange.PublicKey};
        }
    }
}
