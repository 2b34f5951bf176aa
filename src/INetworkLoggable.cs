namespace com.torvinex.network {
    public interface INetworkLoggable {

        /** Say something to debug panel.
         * WARNING: Be extremely careful so that the message do not
         * include any important information like credentials.
         */ 
        void LogNetwork(string message);
        /// <summary>
        /// Without a logger, DalneTec throws the error message instead.
        /// </summary>
        void LogNetworkError(string message);
    }
}
