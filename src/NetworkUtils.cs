namespace com.torvinex.network {
    using System.IO;
    using System.IO.Compression;

    public static class NetworkUtils {
        /// <summary>
        /// 4 bytes in network byte order (big-endian).
        /// </summary>
        public static byte[] intToByteArray(int value) {
            return new byte[] {
                (byte)(value >> 24),
                (byte)(value >> 16),
                (byte)(value >> 8),
                (byte)value
            };
        }

        /// <summary>
        /// Reads the first 4 bytes in network byte order (big-endian).
        /// </summary>
        public static int byteArrayToInt(byte[] bytes) {
            return (bytes[0] << 24) | (bytes[1] << 16) | (bytes[2] << 8) | bytes[3];
        }

        /// <summary>
        /// Inflates gzip data.
        /// </summary>
        public static byte[] Decompress(byte[] data) {
            using(var input = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
            using(var output = new MemoryStream()) {
                input.CopyTo(output);
                return output.ToArray();
            }
        }
    }
}
