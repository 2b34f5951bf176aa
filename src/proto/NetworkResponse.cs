namespace com.torvinex.network.proto {

    /// <summary>
    /// One decoded message from the server: a reply to a call or a push.
    /// </summary>
    public class NetworkResponse {
        public ServerClientMessageHeader header;
        /// <summary>
        /// Already decompressed when the header says compressed.
        /// </summary>
        public byte[] payload;
        /// <summary>
        /// The network that received the message.
        /// </summary>
        public INetwork network;
    }
}
