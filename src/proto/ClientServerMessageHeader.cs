/*
 * Protobuf contract for the header before each request payload; the member numbers, not the
 * property names, identify fields on the wire, so both ends must agree on them.
 */
namespace com.torvinex.network.proto {

    /**
    * Header of every request from client to server.
    */
    [global::ProtoBuf.ProtoContract(Name = @"ClientServerMessageHeader")]
    public partial class ClientServerMessageHeader {

        [global::ProtoBuf.ProtoMember(1, Name = @"service")]
        [global::System.ComponentModel.DefaultValue("")]
        public string service { get; set; } = "";

        [global::ProtoBuf.ProtoMember(2, Name = @"tokenid")]
        [global::System.ComponentModel.DefaultValue("")]
        public string tokenid { get; set; } = "";

        /// <summary>
        /// The echo server answers true by gzipping the echoed payload and marking its reply
        /// compressed.
        /// </summary>
        [global::ProtoBuf.ProtoMember(3, Name = @"supportsCompression")]
        public bool supportsCompression { get; set; }
    }
}
