/*
 * Runs a client connection as a Unity coroutine that sends queued requests one at a time, matches
 * replies by token, and dispatches unmatched messages to per-service push callbacks. Send only
 * queues a NetworkCall. After Connect, ConnectionTask runs once per frame: it opens the
 * NetworkConnection, watches timeouts, sends the head of the outbound list, pops one received
 * packet and moves decoded messages to the inbound list for dispatch. On errors it closes, puts
 * any unanswered call back at the front, and reconnects until retries run out, then reports a
 * fatal error. Disconnect cancels every pending call and stops the loop.
 */
namespace com.torvinex.network {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Threading;
    using UnityEngine;
    using proto;
    using com.torvinex.raksha;
    using com.torvinex.raksha.protobuf;

        
    /// <summary>
    /// The main networking class. You typically use this class to send messages (send requests to server and receive a response),
    /// and to listen to server-initiated (push) messages.
    /// </summary>
    public class DalneTec : MonoBehaviour, INetwork {
        /// <summary>
        /// Shared by every instance and only ever incremented; each call gets the next value as its
        /// uid, which goes into generated token ids.
        /// </summary>
        private static int incrementalID = 0;
        /// <summary>
        /// The one call that has been sent and still awaits its reply. At most one exists, so
        /// requests are strictly serial.
        /// </summary>
        private NetworkCall currentCall;
        /// <summary>
        /// Last non-empty error text captured from the connection by Close; when set, the
        /// disconnect is logged with it and reported as DISCONNECT.
        /// </summary>
        private string errorMessage;
        /// <summary>
        /// Cleared by Connect and set once OnNetworkConnected fires; later connections fire
        /// OnNetworkConnectedAfterRetry instead.
        /// </summary>
        private bool sentConnectedEvent;
        /// <summary>
        /// Set by InitConnection on each reconnect after the first connection, and cleared once
        /// OnNetworkConnectedAfterRetry has fired.
        /// </summary>
        private bool sendReconnectEvent;
        internal NetworkConnection connection;

        /// <summary>
        /// Register for message tokenized with this service name.
        /// Must be registered BEFORE <c>Connect()</c> method.
        /// </summary>
        private Dictionary<string, Action<NetworkResponse>> pushCallbacksByService = new Dictionary<string, Action<NetworkResponse>>();

        /// <summary>
        /// Push message listener.
        /// Must be registered BEFORE <c>Connect()</c> method.
        /// </summary>
        [Obsolete("Use RegisterPushMessageCallback for better control on what service it is coming from.")]
        public event Action<NetworkResponse> OnPushMessageReceived;

        /// <summary>
        /// While true, ConnectionTask waits at the top of each pass and between retries until
        /// Resume clears it.
        /// </summary>
        public bool Paused { get; protected set; }

        /// <summary>
        /// Invoked when ConnectionTask gives up, with the error type from the last failed attempt.
        /// </summary>
        public NetworkFatalError OnFatalError { protected get; set; }

        /// <summary>
        /// Raised by CloseForRetry with the local time of the last queued inbound message, or
        /// DateTime.MinValue if none has arrived yet.
        /// </summary>
        public event NetworkCloseForRetry OnNetworkCloseForRetry;
        public event NetworkConnectedAfterRetry OnNetworkConnectedAfterRetry;

        /// <summary>
        /// Receives each framed packet, pings included, just before it is written to the
        /// connection.
        /// </summary>
        public Action<byte[]> OnSend { protected get; set; }

        /// <summary>
        /// FIFO of calls waiting to be sent; a call interrupted by a reconnect is reinserted at
        /// index 0.
        /// </summary>
        private List<NetworkCall> outbound = new List<NetworkCall>();
        /// <summary>
        /// Decoded messages waiting for dispatch, in arrival order; gateway wait-and-retry and
        /// redirect messages never enter it.
        /// </summary>
        private List<InboundMessage> inbound = new List<InboundMessage>();

        /// <summary>
        /// UTC time of the last send or connection attempt; the keep-alive timer measures from it.
        /// </summary>
        private DateTime lastSendUtcTime = DateTime.MinValue;
        /// <summary>
        /// Local (not UTC) time of the last message queued for dispatch, passed to both retry
        /// events.
        /// </summary>
        private DateTime lastReceiveLocalTime = DateTime.MinValue;
        /// <summary>
        /// Read for every connection and send; a gateway redirect overwrites its host, port and SSL
        /// flag.
        /// </summary>
        public NetworkConfiguration Config { get; protected set; }

        /// <summary>
        /// Creates a new GameObject named "Network" holding this component. Unity runs Awake during
        /// AddComponent, so the object already survives scene loads before Config is assigned.
        /// </summary>
        public static DalneTec Create(NetworkConfiguration config) {
            var go = new GameObject("Network");
            var instance = go.AddComponent<DalneTec>();
            instance.Config = config;
            return instance;
        }

        private void Awake() {
            DontDestroyOnLoad(gameObject);
        }

        /// <summary>
        /// The flags are reset first so the next successful connection fires OnNetworkConnected
        /// again. Starting only from NotConnected prevents a second loop, and StopAllCoroutines
        /// also stops any earlier ConnectionTask or connection coroutine started on this component.
        /// </summary>
        public void Connect() {
            sentConnectedEvent = false;
            sendReconnectEvent = false;
            if(Config == null) {
                throw new Exception("Attempted to start connection with null NetworkConfiguration");
            }
            if(State == NetworkState.NotConnected) {
                StopAllCoroutines();
                StartCoroutine(ConnectionTask());
            }
        }

        /// <summary>
        /// A later registration for the same service replaces the earlier callback; a null callback
        /// lets that service fall through to OnPushMessageReceived.
        /// </summary>
        public void RegisterPushMessageCallback(string pushServiceName, Action<NetworkResponse> pushedMessageCallback) {
            if(pushServiceName == null) {
                throw new ArgumentNullException("pushServiceName");
            }
            pushCallbacksByService[pushServiceName] = pushedMessageCallback;
        }
        
        public INetworkCall Send(ClientServerMessageHeader header, byte[] payload, INetworkResponseListener messageListener) {
            return Send(header, payload, messageListener, null);
        }

        /// <summary>
        /// Only queues the call. Nothing is written until ConnectionTask or FlushCallsBlocking
        /// sends it while connected, and only after every call queued before it has been answered.
        /// The returned call can be cancelled while still queued, which removes it from outbound.
        /// </summary>
        public INetworkCall Send(ClientServerMessageHeader header, byte[] payload, INetworkResponseListener messageListener, string loggingToken) {
            incrementalID++;
            var call = new NetworkCall(payload, header, messageListener, this, incrementalID, loggingToken);
            outbound.Add(call);
            return call;
        }

        /// <summary>
        /// Reached from NetworkCall.Cancel. It removes and logs only if the call is still queued,
        /// so for a sent or answered call it does nothing.
        /// </summary>
        internal void CancelCall(NetworkCall call) {
            if(call != null && outbound.Remove(call)) {
                Log("--- Cancelled: " + call.GetTokenName());
            }
        }

        /// <summary>
        /// Coroutines are stopped first so ConnectionTask cannot reconnect or requeue calls while
        /// state is torn down. Each pending call is cancelled with the reason that matches its
        /// stage: in flight, queued, or answered but not yet dispatched.
        /// </summary>
        public void Disconnect() {
            StopAllCoroutines();

            Close();

            // Discards the error that Close has just captured, so it does not affect the report
            // for the next connection.
            errorMessage = null;

            if (currentCall != null) {
                currentCall.Cancel(NetworkCallCancelledReason.DisconnectedBeforeReceivedReply);
                currentCall = null;
            }

            ClearOutboundCalls();
            ClearInboundCalls();

            // Resets the keep-alive reference; ConnectionTask bumps it again when a new attempt
            // starts.
            lastSendUtcTime = DateTime.MinValue;

            if(NetworkListener != null) {
                NetworkListener.OnNetworkDisconnected ();
            }
        }

        private void ClearOutboundCalls() {
            // Walks backward: Cancel removes the call from outbound.
            for(int i=outbound.Count-1; i>=0; i--) {
                outbound[i].Cancel(NetworkCallCancelledReason.DisconnectedBeforeSent);
            }
            outbound.Clear();
        }


        /// <summary>
        /// Calls whose reply is already queued are cancelled so that ProcessResponse ignores them;
        /// push messages are simply dropped.
        /// </summary>
        private void ClearInboundCalls() {
            for(int i=0; i<inbound.Count; i++) {
                var call = inbound[i];
                if(call.AssociatedCall != null) {
                    call.AssociatedCall.Cancel(NetworkCallCancelledReason.DisconnectedBeforeProcessedReply);
                }
            }
            inbound.Clear();
        }

        /// <summary>
        /// Unity's bool conversion is false for an already destroyed component, so repeated Dispose
        /// calls do nothing. Destruction then reaches OnDestroy, which closes the connection.
        /// </summary>
        public void Dispose() {
            if(this) {
                Destroy(gameObject);
            }
        }

        protected void OnDestroy() {
            Close();
        }

        /// <summary>
        /// Only raises the flag. With disconnectOnPause the connection is also closed, although the
        /// reference to it stays set.
        /// </summary>
        public void Pause() {
            Paused = true;

            if(connection != null && Config.disconnectOnPause) {
                connection.Close();
            }
        }

        public void Resume() {
            Paused = false;
        }

        /// <summary>
        /// Copies the connection's error text before dropping it. Setting connection to null makes
        /// State report NotConnected, which ends ConnectionTask's inner loop.
        /// </summary>
        private void Close() {
            if(connection != null) {
                connection.Close();
                if (!string.IsNullOrEmpty(connection.ErrorMessage)) {
                    errorMessage = connection.ErrorMessage;
                }
                connection = null;
            }
        }

        /// <summary>
        /// Counts the queued calls plus the one awaiting a reply; replies received but not yet
        /// dispatched are left out. Example: 3 queued and 1 in flight gives 4.
        /// </summary>
        public int NumberOfRequestsInQueue {
            get {
                return outbound.Count + (currentCall != null ? 1 : 0);
            }
        }

        /// <summary>
        /// The outer loop makes one pass per connection attempt, at most retryCount + 1 attempts
        /// (retryCount 2 allows 3), unless dispatched messages reset the counter. The inner loop
        /// makes one pass per frame while the connection exists.
        /// </summary>
        private IEnumerator ConnectionTask() {
            var error = NetworkErrorType.UNKNOWN;
            int retries = 0;
            while (retries <= Config.retryCount) {

                BumpLastSendTime();

                /* Open connection */
                InitConnection();

                // The checks run in order (clock moved backward, connect timeout, reply timeout,
                // then normal traffic), and only the first match acts.
                while (State != NetworkState.NotConnected) {

                    while(Paused) {
                        yield return null;
                    }

                    var timeNow = DateTime.UtcNow;
                    double msSinceActivity = (timeNow - connection.LastActivityUtcTime).TotalMilliseconds;
                    // Negative elapsed time means the last activity appears to lie in the future.
                    // Example: with tolerance 5000 ms and activity 6000 ms ahead, -6000 + 5000 <
                    // 0, so the connection restarts; 3000 ms ahead is tolerated.
                    if(msSinceActivity + Config.timeTravelTolerance < 0) {

                        /* Less active time since last activity. We are at the future! Restart connection. */

                        Log("!!! Time gone backward! " + msSinceActivity + "ms. Restarting to avoid confusion.");

                        CloseForRetry();
                    } else if (connection.State != NetworkState.Connected && msSinceActivity > Config.connectionTimeout) {

                        /* Waited too long. Reconnect. */

                        Log("!!! Waited too long (" + msSinceActivity + "ms) for connection to be established.");
                        // Applies only while the connection is still not Connected: no activity
                        // for longer than connectionTimeout ms counts as a timeout.
                        error = NetworkErrorType.TIMEOUT;
                        CloseForRetry();
                    } else if(currentCall != null && currentCall.ExpiryTime < timeNow) {

                        /* Waited too long. Reconnect and let timeout this call. */

                        Log("!!! Waited too long (" + msSinceActivity + "ms) for response.");
                        // CloseForRetry puts this unanswered call back at the head of outbound, so
                        // it is sent again after reconnecting.
                        error = NetworkErrorType.TIMEOUT;
                        CloseForRetry();
                    } else if (connection.State == NetworkState.Connected) {

                        // OnNetworkConnected fires only for the first connection after Connect.
                        // Reconnects fire OnNetworkConnectedAfterRetry once instead, through the
                        // flag that InitConnection sets.
                        if(!sentConnectedEvent) {

                            sentConnectedEvent = true;

                            if(NetworkListener != null) {
                                NetworkListener.OnNetworkConnected ();
                            }
                        } else if(sendReconnectEvent) {

                            if(OnNetworkConnectedAfterRetry != null) {
                                OnNetworkConnectedAfterRetry(lastReceiveLocalTime);
                            }

                            sendReconnectEvent = false;
                        }

                        /* If there is no pending request then send ping to keep the connection alive. */
                        if(Config.keepAliveTimer > 0 && currentCall == null && outbound.Count == 0) {
                            // Applies only when idle. For example, keepAliveTimer 30000 queues a
                            // ping once 30 s pass with no send and no connection attempt; a value
                            // of 0 or less disables pings.
                            if((DateTime.UtcNow - lastSendUtcTime).TotalMilliseconds > Config.keepAliveTimer) {
                                outbound.Add(CreatePingCall());
                            }
                        }

                        // Sends at most one call per frame, then pops at most one received packet.
                        HandleSendingTask();
                        ReceiveResult receiveResult = TryHandleReceivingTask();

                        switch(receiveResult) {
                            case ReceiveResult.ErrorNoConnection: {
                                error = NetworkErrorType.UNKNOWN;
                                CloseForRetry();
                            } break;

                            case ReceiveResult.ErrorDecoding: {
                                error = NetworkErrorType.DECODE;
                                CloseForRetry();
                            } break;

                            case ReceiveResult.OkRedirectRetry: {
                                CloseForRetry();
                                // Cancels out the increment at the end of the pass, so a redirect
                                // does not use up a retry.
                                retries--;
                            } break;

                            case ReceiveResult.OkReceivedMessage: {
                                if (ProcessInboundMessages()) {
                                    /* If we have messages after handling things then we reset retries 
                                     * such that we can get the maximum number of retries on errors. */
                                    retries = 0;
                                }
                            } break;

                            case ReceiveResult.OkNoMessage: {
                                /* Nothing to handle. Just spin till the world ends. */
                            } break;

                            // The message is not queued for dispatch, and nothing further is done
                            // for it here.
                            case ReceiveResult.OkWaitAndRetry : {
                            } break;

                            // This is the enum's default value. TryHandleReceivingTask assigns a
                            // concrete result on every path, so reaching this case throws and ends
                            // the coroutine.
                            case ReceiveResult.Unknown:
	                        default: {
    	                        throw new ArgumentOutOfRangeException("receiveResult", receiveResult,
        	                                                          "DalneTec.TryHandleReceivingTask invalid result");
            	            }
                        }
                    }

                    // Yields once per frame, which paces polling, timeout checks and sends.
                    yield return null;
                }
                
                // A captured connection error overrides the tracked error type, which is then
                // reported as DISCONNECT.
                if (string.IsNullOrEmpty(errorMessage)) {
                    Log("Disconnected: " + error);
                } else {
                    Log("Disconnected: " + errorMessage);
                    error = NetworkErrorType.DISCONNECT;
                }

                // There is no delay before the first retry, while retries is still 0. Later
                // retries wait retryWaitTime ms; for example, 2000 gives WaitForSeconds(2).
                if (retries > 0) {
                    yield return new WaitForSeconds(Config.retryWaitTime / 1000f);
                }

                while (Paused) {
                    yield return null;
                }

                retries++;
            }

            // Retries are exhausted: the listener learns of the disconnect, and OnFatalError gets
            // the error type from the last attempt.
            if(NetworkListener != null) {
                NetworkListener.OnNetworkDisconnected ();
            }
            if(OnFatalError != null) {
                OnFatalError(error);
            }
        }

        /// <summary>
        /// Closes any old connection first. The new one uses the current Config, including a host
        /// or port changed by a redirect. Its Connect coroutine runs on this component, so
        /// StopAllCoroutines stops it too.
        /// </summary>
        private void InitConnection() {
            Close();
            connection = new NetworkConnection(Config.host, Config.port, Config.useSsl, Config.connectionTimeout, Config.soReadTimeout, Config.soWriteTimeout);
            connection.Logger = Config.logger;
            if (sentConnectedEvent) {
                sendReconnectEvent = true;
            }
            StartCoroutine(connection.Connect());
        }

        public NetworkState State { get { return connection != null ? connection.State : NetworkState.NotConnected; }}

        /// <summary>
        /// Runs the send and receive steps synchronously on the caller's thread, polling every 100
        /// ms. It returns true once nothing is queued or in flight, and false if time runs out or
        /// the connection fails; secondsGiven 1 allows about 10 polls. Replies stay in inbound
        /// unless processResponses is true, in which case they are dispatched whatever the result.
        /// </summary>
        public bool FlushCallsBlocking(float secondsGiven, bool processResponses = false) {
            bool processed = false;
            DateTime timeStart = DateTime.UtcNow;

            while (State == NetworkState.Connected && (DateTime.UtcNow - timeStart).TotalSeconds < secondsGiven) {
                HandleSendingTask();
                ReceiveResult receiveResult = TryHandleReceivingTask();
                if (ShouldCloseForRetry(receiveResult)) {
                    CloseForRetry();
                    break;
                }

                if (outbound.Count == 0 && currentCall == null) {
                    processed = true;
                    break;
                }

                Thread.Sleep(100);
            }

            if (processResponses) {
                ProcessInboundMessages();
            }

            return processed;
        }

        /// <summary>
        /// Uses the same grouping as ConnectionTask's switch, except that Unknown closes here
        /// instead of throwing; OkWaitAndRetry keeps the connection.
        /// </summary>
        private bool ShouldCloseForRetry(ReceiveResult receiveResult) {
            switch(receiveResult) {
                case ReceiveResult.Unknown:
                case ReceiveResult.ErrorNoConnection:
                case ReceiveResult.ErrorDecoding:
                case ReceiveResult.OkRedirectRetry: {
                    return true;
                }
        
                case ReceiveResult.OkReceivedMessage:
                case ReceiveResult.OkNoMessage:
                case ReceiveResult.OkWaitAndRetry: {
                    return false;
                }
        
	            default: {
    	            throw new ArgumentOutOfRangeException("receiveResult", receiveResult,
        	                                          "Unknown ReceiveResult");
            	}
            }
        }

        /// <summary>
        /// Dropping the connection ends ConnectionTask's inner loop. A sent call that was not
        /// cancelled is reset to Queued and put first, so it goes out before newer requests on the
        /// next connection; its expiry is recomputed when it is resent.
        /// </summary>
        private void CloseForRetry() {
            Close();
            if (currentCall != null && currentCall.Status != NetworkCallStatus.Cancelled) {
                currentCall.ResetStatus();
                outbound.Insert(0, currentCall);
            }
            currentCall = null;
            if(OnNetworkCloseForRetry != null) {
                OnNetworkCloseForRetry(lastReceiveLocalTime);
            }
        }

        /// <summary>
        /// Sends only when nothing is awaiting a reply, so the server sees one request at a time.
        /// The call stays current until its reply arrives or CloseForRetry requeues it.
        /// </summary>
        private void HandleSendingTask() {
            if (currentCall == null && outbound.Count > 0 && connection != null && connection.State == NetworkState.Connected) {
                currentCall = outbound[0];
                
                outbound.RemoveAt(0);

                BumpLastSendTime();

                // PrepareToSend sets the token, expiry and status, then frames the header and
                // payload.
                byte[] packetData = currentCall.PrepareToSend(Config.responseTimeout);
                if (packetData != null) {
                    /* request got to proper status for Sending */
                    Log(">>> Send: " + currentCall.GetLoggingToken() + " size: " + packetData.Length);

                    if(OnSend != null) {
                        OnSend(packetData);
                    }

                    connection.Send(packetData);
                }
            }
        }

        private void BumpLastSendTime() {
            lastSendUtcTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Has an empty payload, with service and token preset to "ping". The reply matches by that
        /// token and, because there is no listener, is consumed without a callback.
        /// </summary>
        private NetworkCall CreatePingCall() {
            
            var header = new ClientServerMessageHeader();
            header.service = "ping";
            header.tokenid = "ping";

            incrementalID++;

            return new NetworkCall(new byte[0], header, null, this, incrementalID, "ping");
        }

        private enum ReceiveResult {
            Unknown,
            ErrorNoConnection,
            ErrorDecoding,
            OkRedirectRetry,
            OkReceivedMessage,
            OkNoMessage,
            OkWaitAndRetry
        }

        /// <summary>
        /// Handles one packet per call. Decode failures give ErrorDecoding. Wait-and-retry and
        /// redirect statuses are handled here and never reach listeners, and every other message is
        /// queued in inbound.
        /// </summary>
        private ReceiveResult TryHandleReceivingTask() {
            if (connection == null) {
                return ReceiveResult.ErrorNoConnection;
            }

            ReceiveResult receiveResult;
            byte[] packetData = connection.PopReceivedMessage();
            if (packetData != null) {
                NetworkResponse networkResponse = null;

                try {
                    networkResponse = DecodeMessageData(packetData);
                    
                    receiveResult = ReceiveResult.OkReceivedMessage;
                } catch (Exception e) {
                    Log("--- Decode message failed. length: " + packetData.Length + " error: " + e);
                    receiveResult = ReceiveResult.ErrorDecoding;
                }

                if (networkResponse != null) {
                    Log("<<< Received: " + networkResponse.header.tokenid + " @ "
                        + networkResponse.header.timestamp + " size: "+ networkResponse.payload.Length);

                    /* process general status codes */
                    switch (networkResponse.header.status) {
                        case GatewayStatus.GW_WAIT_AND_RETRY: { /* Try to reconnect after certain time */
                            Log("--- GatewayStatus.GW_WAIT_AND_RETRY, closing connection temporarily");
                            receiveResult = ReceiveResult.OkWaitAndRetry;
                        } break;

                        case GatewayStatus.GW_REDIRECT: { /* Redirect to another host */
                            Log("--- GatewayStatus.GW_REDIRECT, updating host to: "
                                    + networkResponse.header.redirectHost
                                    + ":"
                                    + networkResponse.header.redirectPort);

                            // An empty host or a port of 0 keeps the current value. The new values
                            // take effect when InitConnection opens the next connection.
                            if (!string.IsNullOrEmpty(networkResponse.header.redirectHost)) {
                                Config.host = networkResponse.header.redirectHost;
                            }
                            if (networkResponse.header.redirectPort != 0) {
                                Config.port = networkResponse.header.redirectPort;
                            }
                            // Port 443 forces SSL on; nothing here turns SSL off.
                            if (!Config.useSsl && Config.port == 443) {
                                Config.useSsl = true;
                            }

                            receiveResult = ReceiveResult.OkRedirectRetry;
                        } break;

                        default: { /* Other messages need to be handled in the inbound queue */
                            lastReceiveLocalTime = DateTime.Now;

                            var message = new InboundMessage(networkResponse);

                            // A reply whose token matches the in-flight call clears currentCall,
                            // which lets the next request go out before this reply is dispatched.
                            // Unmatched messages are treated as push messages.
                            if(currentCall != null && currentCall.IsExpectedResponse(networkResponse)) {
                                message.AssociatedCall = currentCall;
                                currentCall = null;
                            }

                            inbound.Add(message);
                        } break;
                    }
                }
            } else {
                receiveResult = ReceiveResult.OkNoMessage;
            }

            return receiveResult;
        }

        /// <summary>
        /// Dispatches in FIFO order until inbound is empty, removing each item before its callback
        /// runs. Replies go to their call, which ignores them if cancelled. Push messages go to the
        /// service's registered callback, otherwise the obsolete event, otherwise LogError. Returns
        /// true if anything was dispatched.
        /// </summary>
        private bool ProcessInboundMessages() {
            bool hasProcessedMessages = false;
            while (inbound.Count > 0) {
                var response = inbound[0];
                inbound.RemoveAt(0);

                hasProcessedMessages = true;

                NetworkResponse message = response.Message;

                if(response.AssociatedCall != null) {
                    response.AssociatedCall.ProcessResponse(message);
                } else {

                    string serviceName = message.header.service;
                    Action<NetworkResponse> pushResponseHandler;
                    if(pushCallbacksByService.TryGetValue(serviceName, out pushResponseHandler) && pushResponseHandler != null) {
                        pushResponseHandler(message);
                    } else {
                        if (OnPushMessageReceived != null) {
                            OnPushMessageReceived(message);
                        } else {
                            LogError("Could not find message with token id: "
                                + message.header.tokenid
                                + ". No server push message handlers registered to service: " + serviceName);
                        }
                    }

                }
            }
            
            return hasProcessedMessages;
        }

        /// <summary>
        /// Expects a 4-byte header length, that many header bytes, then the payload. Example: 30
        /// bytes with header length 10 gives header bytes 4–13 and a 16-byte payload starting at
        /// byte 14. A negative length, or one that runs past the data, throws FormatException,
        /// which TryHandleReceivingTask turns into ErrorDecoding.
        /// </summary>
        private NetworkResponse DecodeMessageData(byte[] data) {
            /* parse header */
            var headerFrameLengthBytes = new byte[4];
            if (data == null || data.Length < headerFrameLengthBytes.Length) {
                throw new FormatException("Message too short to contain header length");
            }
            Buffer.BlockCopy(data, 0, headerFrameLengthBytes, 0, headerFrameLengthBytes.Length);
            int headerFrameLength = NetworkUtils.byteArrayToInt(headerFrameLengthBytes);
            if (headerFrameLength < 0 || headerFrameLength > data.Length - headerFrameLengthBytes.Length) {
                throw new FormatException("Invalid header length: " + headerFrameLength);
            }
            var headerData = new byte[headerFrameLength];
            var payload = new byte[data.Length - headerFrameLengthBytes.Length - headerData.Length];
            Buffer.BlockCopy(data, headerFrameLengthBytes.Length, headerData, 0, headerData.Length);
            Buffer.BlockCopy(data, headerFrameLengthBytes.Length + headerData.Length, payload, 0, payload.Length);
            var msg = new NetworkResponse();
            msg.header = Config.headerExternalizer.Parse<ServerClientMessageHeader>(headerData);
            
            /* Check if the payload is compressed */
            if(msg.header.compressed) {
                // Only the payload is decompressed; the header is parsed as received.
                payload = NetworkUtils.Decompress(payload);
            }

            /* Nothing to parse for payload at this time. */
            msg.payload = payload;
            msg.network = this;
            
            return msg;
        }

        private void Log(string message) {
            if(Config.logger != null) {
                Config.logger.LogNetwork(message);
            }
        }

        /// <summary>
        /// Without a logger the exception propagates out of ProcessInboundMessages, and any later
        /// messages stay in inbound.
        /// </summary>
        private void LogError(string message) {
            if(Config.logger != null) {
                Config.logger.LogNetworkError(message);
            } else {
                throw new Exception(message);
            }
        }

        public NetworkListener NetworkListener {
            private get;
            set;
        }

        /// <summary>
        /// Reported when no connection exists: DateTime.MinValue for both times and a NotConnected
        /// state.
        /// </summary>
        public class NotConnectedInfo : ConnectionInfo {
            public DateTime LastSendTime { get { return DateTime.MinValue; }}
            public DateTime LastReceiveTime { get { return DateTime.MinValue; }}
            public NetworkState State { get { return NetworkState.NotConnected; }}
        }

        private NotConnectedInfo NOT_CONNECTED_INFO = new NotConnectedInfo();

        /// <summary>
        /// Returns the connection object itself while one exists, otherwise the shared
        /// NotConnectedInfo.
        /// </summary>
        public ConnectionInfo ConnectionInfo {
            get {
                if(connection != null) {
                    return connection;
                }
                return NOT_CONNECTED_INFO;
            }
        }
    }
}
