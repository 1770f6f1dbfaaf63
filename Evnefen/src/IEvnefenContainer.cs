/*
 * Internal bundle of handler lookup, socket factory, serializer and a settable disposing callback.
 */
namespace Evnefen
{
    using System;

    internal interface IEvnefenContainer
    {
        Action Disposing { get; set; }

        IMessageHandlerProvider HandlerProvider { get; }

        IThreadSafeSocketFactory SocketFactory { get; }

        IDataSerializer Serializer { get; }
    }
}
