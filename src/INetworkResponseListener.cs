namespace com.torvinex.network {
    using proto;

    public interface INetworkResponseListener {
        void OnNetworkResponse(NetworkResponse response);

        /**
         * Time to wait before timing out this request.
         * Returning zero or negative value will result in default network config time out.
         */ 
        int TimeoutMilliseconds { get; }
    }
}
