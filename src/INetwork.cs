/*
 * Declares the connection states, a read-only view of connection timing and state, and the network
 * contract that DalneTec implements for connecting, queuing requests, flushing, and receiving push
 * messages and connection events.
 */
namespace com.torvinex.network {
    using System;
    using UnityEngine;
    using proto;
    using com.torvinex.raksha;
    using com.torvinex.raksha.protobuf;



    /// <summary>
    /// DalneTec reports NotConnected whenever it holds no connection, including between retries.
    /// </summary>
    public enum NetworkState {
        NotConnected,
        Connecting,
        Connected
    }

    /// <summary>
    /// When no connection exists, DalneTec returns NotConnectedInfo, with DateTime.MinValue times.
    /// </summary>
    public interface ConnectionInfo {

        DateTime LastSendTime { get; }
        DateTime LastReceiveTime { get; }

        NetworkState State { get; }
    }

    public interface INetwork {
        void Connect();
        void Disconnect();
        void Pause();
        void Resume();
        void Dispose();

        INetworkCall Send(ClientServerMessageHeader header
                          , byte[] payload
                          , INetworkResponseListener messageListener);

        INetworkCall Send(ClientServerMessageHeader header
                          , byte[] payload
                          , INetworkResponseListener messageListener
                          , string requestTypeName);

        /// <summary>
        /// True only if every queued and in-flight call was answered within the time given.
        /// </summary>
        bool FlushCallsBlocking(float secondsGiven, bool processResponses = false);

        int NumberOfRequestsInQueue { get; }

        void RegisterPushMessageCallback(string pushServiceName, Action<NetworkResponse> pushedMessageCallback);

        [Obsolete("Use RegisterPushMessageCallback for better control on what service it is coming from.")]
        event Action<NetworkResponse> OnPushMessageReceived;
        
        /// <summary>
        /// Write-only here; in DalneTec it fires after the retries are exhausted.
        /// </summary>
        NetworkFatalError OnFatalError { set; }

        Action<byte[]> OnSend { set; }
        
        /* Called when the application has received listened connection established event for the first time and enters into idle state. */
        NetworkListener NetworkListener { set; }

        ConnectionInfo ConnectionInfo { get; }

        event NetworkCloseForRetry OnNetworkCloseForRetry;
        event NetworkConnectedAfterRetry OnNetworkConnectedAfterRetry;

    }
}
