namespace com.torvinex.network {
    /* Network listener provides callback for when network connection has been connection or disconnected. */

    public interface NetworkListener {

        /* This method will be invoked for the first time when the connection has been initialized. */
        void OnNetworkConnected();
        /// <summary>
        /// Called on Disconnect and after retries run out.
        /// </summary>
        void OnNetworkDisconnected();
    }
}
