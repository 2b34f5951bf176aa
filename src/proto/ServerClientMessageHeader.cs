/*
 * Protobuf contract for the header before each reply or push from the server. The echo server
 * copies a request's tokenid and service into its reply, and status tells the client to handle,
 * redirect or wait and retry.
 */
namespace com.torvinex.network.proto {

    /**
    * Header of every reply and push from server to client.
    */
    [global::ProtoBuf.ProtoContract(Name = @"ServerClientMessageHeader")]
    public partial class ServerClientMessageHeader {

        [global::ProtoBuf.ProtoMember(1, Name = @"tokenid")]
        [global::System.ComponentModel.DefaultValue("")]
        public string tokenid { get; set; } = "";

        [global::ProtoBuf.ProtoMember(2, Name = @"service")]
        [global::System.ComponentModel.DefaultValue("")]
        public string service { get; set; } = "";

        /// <summary>
        /// Unix time in milliseconds, stamped as the echo server writes each frame.
        /// </summary>
        [global::ProtoBuf.ProtoMember(3, Name = @"timestamp")]
        public long timestamp { get; set; }

        /// <summary>
        /// protobuf-net leaves a value equal to its default off the wire, so an absent status reads
        /// as GW_OK.
        /// </summary>
        [global::ProtoBuf.ProtoMember(4, Name = @"status")]
        [global::System.ComponentModel.DefaultValue(GatewayStatus.GW_OK)]
        public GatewayStatus status { get; set; } = GatewayStatus.GW_OK;

        /// <summary>
        /// Set only for GW_REDIRECT; the tests expect redirectPort 443 to turn SSL on.
        /// </summary>
        [global::ProtoBuf.ProtoMember(5, Name = @"redirectHost")]
        [global::System.ComponentModel.DefaultValue("")]
        public string redirectHost { get; set; } = "";

        [global::ProtoBuf.ProtoMember(6, Name = @"redirectPort")]
        public int redirectPort { get; set; }

        [global::ProtoBuf.ProtoMember(7, Name = @"compressed")]
        public bool compressed { get; set; }
    }
}
