// Stand-in for the maker's serialization library com.torvinex.raksha: only the members the
// network library calls.
namespace com.torvinex.raksha {
    /// <summary>Turns objects into bytes and back.</summary>
    public interface Externalizer {
        byte[] GetBytes(object obj);

        T Parse<T>(byte[] data);
    }
}
