// Stand-in for the maker's serialization library com.torvinex.raksha: its protobuf externalizer,
// handing on to protobuf-net.
namespace com.torvinex.raksha.protobuf {
    using System.IO;
    using ProtoBuf;

    public class ProtobufExternalizer : Externalizer {
        public byte[] GetBytes(object obj) {
            using(var stream = new MemoryStream()) {
                Serializer.NonGeneric.Serialize(stream, obj);
                return stream.ToArray();
            }
        }

        public T Parse<T>(byte[] data) {
            using(var stream = new MemoryStream(data)) {
                return Serializer.Deserialize<T>(stream);
            }
        }
    }
}
