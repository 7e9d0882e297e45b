/*
 * Wraps protobuf-net serialization with a Base128 length prefix, so each item records its own
 * length and a stream positioned at an item's start reads exactly that item and stops after it.
 */
using ProtoBuf;
using System.IO;

namespace SyriVik.Serialization
{
    public static class NetSerializer<T>
    {
        public static void Serialize(Stream stream, object o)
        {
            Serializer.SerializeWithLengthPrefix<T>(stream, (T)o, PrefixStyle.Base128);
        }

        public static object Deserialize(Stream stream)
        {
            return Serializer.DeserializeWithLengthPrefix<T>(stream, PrefixStyle.Base128);
        }

        public static T Deserialize(byte[] bytes)
        {
            using (MemoryStream ms = new MemoryStream(bytes))
            {
                ms.Seek(0, SeekOrigin.Begin);
                return Serializer.DeserializeWithLengthPrefix<T>(ms, PrefixStyle.Base128);
            }
        }
    }
}
