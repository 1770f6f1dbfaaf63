using System;

namespace Evnefen
{
    /// <summary>
    /// Shared state of one Evnefen instance: serializer, handler registry, socket factory, and the
    /// Disposing callbacks that connected clients add themselves to.
    /// </summary>
    class EvnefenContainer : IEvnefenContainer
    {
        public Action Disposing { get; set; }

        public IMessageHandlerProvider HandlerProvider => Services;

        public IDataSerializer Serializer { get; internal set; }

        public readonly Services Services = new Services();

        public IThreadSafeSocketFactory SocketFactory { get; } = new SocketFactory();
    }
}
