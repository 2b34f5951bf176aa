/*
 * Pairs a decoded message with the sent call it answers, or with null for push messages.
 */
namespace com.torvinex.network {
    using proto;

    internal class InboundMessage {
        public NetworkCall AssociatedCall;
        public NetworkResponse Message;

        public InboundMessage(NetworkResponse response) {
            this.Message = response;
        }
    }
}
