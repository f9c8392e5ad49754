/*
 * Protocol buffer serialization of contract types, handed on to protobuf-net.
 */
using System.IO;
using ProtoBuf;

namespace ELRONEX.ProtocolBuffers
{
    public static class Functions
    {
        public static byte[] Serialize<T>(T message)
        {
            using (var stream = new MemoryStream())
            {
                Serializer.Serialize(stream, message);
                return stream.ToArray();
            }
        }

        public static T Deserialize<T>(byte[] message)
        {
            using (var stream = new MemoryStream(message))
                return Serializer.Deserialize<T>(stream);
        }
    }
}
