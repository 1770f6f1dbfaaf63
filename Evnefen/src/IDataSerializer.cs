/*
 * Converts objects to bytes and back, using either a runtime type or a generic parameter.
 */
namespace Evnefen
{
    using System;

    public interface IDataSerializer
    {
        byte[] Serialize(object data);

        object Deserialize(byte[] data, Type type);

        T Deserialize<T>(byte[] data);
    }
}
