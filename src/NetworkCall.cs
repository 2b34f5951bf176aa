/*
 * Holds one request: its header, payload and listener, plus its status and expiry. DalneTec calls
 * PrepareToSend when the request leaves the queue, matches incoming replies by token id, and calls
 * ProcessResponse on dispatch. Cancel marks the call cancelled and removes it from DalneTec's
 * queue if it is still there.
 */
namespace com.torvinex.network {
    using proto;
    using com.torvinex.raksha;
    using com.torvinex.raksha.protobuf;

    using System;
    using System.Text;

    internal class NetworkCall : INetworkCall {
        private byte[] payload;
        private ClientServerMessageHeader header;
        private INetworkResponseListener responseListener;
        private DalneTec network;
        
        private int uid;
        /// <summary>
        /// A ThreadStatic initializer runs only for the first thread that uses the type; on any
        /// other thread sb starts as null.
        /// </summary>
        [ThreadStatic]
        private static StringBuilder sb = new StringBuilder();
        private string loggingName;

        public NetworkCall(byte[] payload, ClientServerMessageHeader header, INetworkResponseListener responseListener, DalneTec network, int uid, string loggingName) {
            this.payload = payload;
            this.header = header;
            this.responseListener = responseListener;
            this.network = network;

            this.uid = uid;
            this.loggingName = loggingName;
        }

        public NetworkCallStatus Status { get; private set; }

        public NetworkCallCancelledReason CancelledReason { get; private set; }

        public DateTime ExpiryTime { get; private set; }

        /** Preprocess the call before it gets sent to connection.
         * 1. Update timeout based on the given explicit time out. (if any)
         * 2. Flagging compression support based on the DalneTec configuration
         * 3. Encodes the packet byte in int32 header length + message data repeated for each call
         */
        public byte[] PrepareToSend(int defaultTimeOutMs) {
            EnsureTokenName();
            Status = NetworkCallStatus.Sent;

            // Traced cases: a listener returning 5000 gives 5 s, a listener returning 0 or less
            // falls back to the default, and no listener (as for pings) uses the default directly.
            var customMillis = responseListener != null ? responseListener.TimeoutMilliseconds : defaultTimeOutMs;
            ExpiryTime = DateTime.UtcNow.AddMilliseconds(customMillis > 0 ? customMillis : defaultTimeOutMs);
            
            var config = network.Config;

            header.supportsCompression = config.useCompression;

            byte[] headerData = config.headerExternalizer.GetBytes(header);
            
            byte[] headerFrameByteLength = NetworkUtils.intToByteArray(headerData.Length);
            
            // The frame is an outer length, then the header-length field, the header and the
            // payload. For a 20-byte header and a 100-byte payload, frameLength is the size of the
            // length field plus 120, and one more length field is prepended.
            int frameLength = headerFrameByteLength.Length + headerData.Length + payload.Length;
            byte[] frameLengthByte = NetworkUtils.intToByteArray(frameLength);
            
            var frame = new byte[frameLengthByte.Length + frameLength];
            
            int pivot = 0;
            System.Buffer.BlockCopy(frameLengthByte, 0, frame, pivot, frameLengthByte.Length);
            pivot += frameLengthByte.Length;
            
            System.Buffer.BlockCopy(headerFrameByteLength, 0, frame, pivot, headerFrameByteLength.Length);
            pivot += headerFrameByteLength.Length;

            System.Buffer.BlockCopy(headerData, 0, frame, pivot, headerData.Length);
            pivot += headerData.Length;
            
            System.Buffer.BlockCopy(payload, 0, frame, pivot, payload.Length);
            
            return frame;
        }

        private void EnsureTokenName() {
            // The builder is per thread: each thread that makes a token or log string needs its own.
            if (sb == null) {
                sb = new StringBuilder();
            }
            // A token is generated only when none is set, as listener type name, uid and UTC ticks
            // joined by '-'. Pings keep their preset token. It must exist before sending, because
            // replies are matched on it.
            if(string.IsNullOrEmpty(header.tokenid)) {
                string serviceName = responseListener != null ? responseListener.GetType().Name : "unknown";

                sb.Length = 0;
                sb.Append(serviceName);
                sb.Append('-').Append(uid);
                sb.Append('-').Append(DateTime.UtcNow.Ticks);
                header.tokenid = sb.ToString ();
            }
        }

        public string GetTokenName() {
            EnsureTokenName();
            return header.tokenid;
        }

        public string GetLoggingToken() {
            EnsureTokenName();

            // Reuses the shared builder only after EnsureTokenName has finished with it.
            sb.Length = 0;
            if(!string.IsNullOrEmpty(loggingName)) {
                sb.Append(loggingName).Append('-');
            }
            sb.Append(header.tokenid);
            return sb.ToString();
        }

        public bool IsExpectedResponse(NetworkResponse response) {
            return header.tokenid == response.header.tokenid;
        }

        /// <summary>
        /// Cancelled calls ignore late replies; a null response is also ignored.
        /// </summary>
        public void ProcessResponse(NetworkResponse response) {
            if(Status != NetworkCallStatus.Cancelled && response != null) {

                Status = NetworkCallStatus.Received;

                if(responseListener != null) {
                    responseListener.OnNetworkResponse(response);
                }
            }
        }

        /// <summary>
        /// Used when a reconnect requeues the call; its expiry is recomputed at the next
        /// PrepareToSend.
        /// </summary>
        public void ResetStatus() {
            Status = NetworkCallStatus.Queued;
        }

        public void Cancel() {
            Cancel(NetworkCallCancelledReason.ApplicationRequestedCancellation);
        }

        public void Cancel(NetworkCallCancelledReason reason) {
            CancelledReason = reason;
            Status = NetworkCallStatus.Cancelled;

            // Unity's bool conversion skips a DalneTec that has already been destroyed.
            if(network) {
                network.CancelCall(this);
            }
        }
    }
}
