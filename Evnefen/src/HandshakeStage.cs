/*
 * Pairs the message type a handshake stage accepts with the function that turns its frames into
 * the reply.
 */
using System;
using System.Collections.Generic;

namespace Evnefen
{
  internal class HandshakeStage
  {
    public byte[] ExpectedMessage;
    public Func<List<byte[]>, byte[][]> GetReply;

    public HandshakeStage(byte[] expectedMessage, Func<List<byte[]>, byte[][]> getReply)
    {
      this.ExpectedMessage = expectedMessage;
      this.GetReply = getReply;
    }
  }
}
