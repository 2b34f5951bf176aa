namespace com.torvinex.network {
    using com.torvinex.raksha;
    using com.torvinex.raksha.protobuf;

    /// <summary>
    /// Settings of one DalneTec. All times are in milliseconds.
    /// </summary>
    public class NetworkConfiguration {
        /// <summary>
        /// No default; a GW_REDIRECT reply may change host, port and useSsl.
        /// </summary>
        public string host;
        public int port;
        public bool useSsl;

        public int connectionTimeout = 10000;
        public int soReadTimeout = 30000;
        public int soWriteTimeout = 30000;

        /// <summary>
        /// Without a logger, an error is thrown instead of logged.
        /// </summary>
        public INetworkLoggable logger;

        public int retryCount = 2;
        public int retryWaitTime = 1500;
        public int timeTravelTolerance = 1000;

        /// <summary>
        /// Idle time before a ping is sent; shorter than soReadTimeout so an idle connection is
        /// not read out. Zero or less sends no ping.
        /// </summary>
        public int keepAliveTimer = 20000;

        /// <summary>
        /// Default wait for a reply, when the call's listener gives none.
        /// </summary>
        public int responseTimeout = 10000;

        public bool disconnectOnPause;
        public bool useCompression;

        public Externalizer headerExternalizer = new ProtobufExternalizer();
    }
}
