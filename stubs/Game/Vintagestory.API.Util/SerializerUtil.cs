// Plain stand-in for the game's serializer helpers, on protobuf-net.
using System.IO;

namespace Vintagestory.API.Util
{
    public static class SerializerUtil
    {
        public static byte[] Serialize<T>(T data)
        {
            using var ms = new MemoryStream();
            ProtoBuf.Serializer.Serialize(ms, data);
            return ms.ToArray();
        }
        public static T Deserialize<T>(byte[] data)
        {
            // Null data reads as an empty stream here, while the game's version throws on null.
            using var ms = new MemoryStream(data ?? new byte[0]);
            return ProtoBuf.Serializer.Deserialize<T>(ms);
        }
        public static T Deserialize<T>(byte[] data, T defaultValue) => data == null ? defaultValue : Deserialize<T>(data);
        public static object Deserialize(System.Type type, byte[] data)
        {
            using var ms = new MemoryStream(data ?? new byte[0]);
            return ProtoBuf.Serializer.NonGeneric.Deserialize(type, ms);
        }
    }
}
