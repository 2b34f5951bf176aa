namespace com.torvinex.network {
    using proto;
    using com.torvinex.raksha;
    using com.torvinex.raksha.protobuf;

    /**
     * Network call is a cancelable object created on all requests.
     * It holds all relevant information regarding assigned service (transient) and callback listener.
     */ 

    public enum NetworkCallStatus {
        Queued,
        Sent,
        Received,
        Cancelled
    };

    public enum NetworkCallCancelledReason {
        Unknown,
        DisconnectedBeforeSent,
        DisconnectedBeforeReceivedReply,
        DisconnectedBeforeProcessedReply,
        ApplicationRequestedCancellation,
    };

    public interface INetworkCall {
        NetworkCallStatus Status { get; }
        NetworkCallCancelledReason CancelledReason { get; }

        /**
         * Cancel the call.
         */
        void Cancel();

        /**
         * Cancel the call and update cancelled reason.
         */
        void Cancel (NetworkCallCancelledReason reason);
    }
}
