/*
 * Drives a handshake through an ordered list of stages. Each incoming message must match the
 * current stage's expected type, and that stage's reply function builds the answer. Subclasses
 * fill the stage list and set EncryptionHandler, and HandshakeDone becomes true once the last
 * stage has replied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using NLog;

namespace Evnefen
{
    internal class HandshakeProtocol
    {
        protected class HandshakeData
        {
            public X509Chain Chain;
            public byte[] Nonce;
            public RSACryptoServiceProvider PrivateKey;
            public RSACryptoServiceProvider PublicKey;
            public KeyExchange KeyExchange;
        }

        protected static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Subclasses may append stages while a reply is being built, so the count can grow during
        /// Evaluate.
        /// </summary>
        protected readonly List<HandshakeStage> handshakeStages = new List<HandshakeStage>(4);
        protected readonly SecuritySettings settings;
        protected readonly byte[] name = "session".Bytes();
        protected readonly byte[] version = "1".Bytes();
        private int currentHandshakeStage;
        public bool HandshakeDone { get; private set; }
        public IEncryptionHandler EncryptionHandler { get; protected set; }

        public string Name = "";
        public byte[][] InitialMessage = new byte[0][];

        public HandshakeProtocol(SecuritySettings settings)
        {
            this.settings = settings;
        }

        public byte[][] Evaluate(byte[] message, List<byte[]> frames)
        {
            lock (handshakeStages)
            {
                if (HandshakeDone)
                    throw new HandshakeMismatch("No more handshake messages were expected.");
                HandshakeStage handshakeStage = this.handshakeStages[this.currentHandshakeStage];
                if (!message.IsEqual(handshakeStage.ExpectedMessage))
                    throw new HandshakeMismatch(string.Format("Received [{0}] message, [{1}] was expected.", message.FrameString(), handshakeStage.ExpectedMessage.String()));
                // GetReply runs before the index advances, so a reply that throws leaves the
                // protocol on the same stage.
                byte[][] reply = handshakeStage.GetReply(frames);
                ++this.currentHandshakeStage;
                // The count is read after each reply, so stages added by that reply are included.
                // For example, a server plain handshake ends after 2 stages and a secure one after
                // 4.
                if (this.currentHandshakeStage >= this.handshakeStages.Count)
                    this.HandshakeDone = true;
                return reply;
            }
        }
    }
}
