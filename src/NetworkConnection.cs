namespace com.torvinex.network {
    using System;
    using System.Collections;
    using System.Collections.Concurrent;
    using System.IO;
    using System.Net.Security;
    using System.Net.Sockets;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// One TCP connection to the server, optionally over SSL, driven by DalneTec's connection loop.
    /// A background thread reads the frames, so replies arrive while the main thread sleeps.
    /// </summary>
    internal class NetworkConnection : ConnectionInfo {
        private readonly string host;
        private readonly int port;
        private readonly bool useSsl;
        private readonly int soReadTimeout;
        private readonly int soWriteTimeout;

        private TcpClient client;
        private Stream stream;
        private volatile bool closed;
        private readonly ConcurrentQueue<byte[]> received = new ConcurrentQueue<byte[]>();

        private volatile NetworkState state = NetworkState.NotConnected;

        /// <summary>
        /// connectionTimeout is not kept: DalneTec's loop closes a connection that takes longer.
        /// </summary>
        public NetworkConnection(string host, int port, bool useSsl, int connectionTimeout, int soReadTimeout, int soWriteTimeout) {
            this.host = host;
            this.port = port;
            this.useSsl = useSsl;
            this.soReadTimeout = soReadTimeout;
            this.soWriteTimeout = soWriteTimeout;
        }

        public INetworkLoggable Logger { get; set; }

        public NetworkState State { get { return state; } }

        /// <summary>
        /// Connect start, connected, and each send and receive.
        /// </summary>
        public DateTime LastActivityUtcTime { get; private set; }
        public DateTime LastSendTime { get; private set; }
        public DateTime LastReceiveTime { get; private set; }

        /// <summary>
        /// Why the connection failed; stays null when Close was asked for.
        /// </summary>
        public string ErrorMessage { get; private set; }

        /// <summary>
        /// Coroutine that opens the socket, and the SSL session when asked, without blocking the frame.
        /// </summary>
        public IEnumerator Connect() {
            state = NetworkState.Connecting;
            LastActivityUtcTime = DateTime.UtcNow;
            Log("Connecting to " + host + ":" + port + (useSsl ? " over SSL" : ""));

            var opening = OpenAsync();
            while(!opening.IsCompleted) {
                yield return null;
            }

            if(opening.IsFaulted) {
                Fail(opening.Exception.GetBaseException().Message);
            } else if(!closed) {
                LastActivityUtcTime = DateTime.UtcNow;
                state = NetworkState.Connected;
                Log("Connected to " + host + ":" + port);
                new Thread(ReadFrames) { IsBackground = true, Name = "NetworkConnection reader" }.Start();
            }
        }

        private async Task OpenAsync() {
            client = new TcpClient();
            client.ReceiveTimeout = soReadTimeout;
            client.SendTimeout = soWriteTimeout;
            await client.ConnectAsync(host, port);
            Stream network = client.GetStream();
            if(useSsl) {
                var ssl = new SslStream(network);
                await ssl.AuthenticateAsClientAsync(host);
                network = ssl;
            }
            stream = network;
        }

        /// <summary>
        /// Each frame is a 4-byte length in network byte order and that many bytes; the length is
        /// dropped.
        /// </summary>
        private void ReadFrames() {
            try {
                var frameLengthBytes = new byte[4];
                while(true) {
                    stream.ReadExactly(frameLengthBytes);
                    var frame = new byte[NetworkUtils.byteArrayToInt(frameLengthBytes)];
                    stream.ReadExactly(frame);
                    LastReceiveTime = LastActivityUtcTime = DateTime.UtcNow;
                    received.Enqueue(frame);
                }
            } catch(Exception e) {
                Fail(e.Message);
            }
        }

        public void Send(byte[] frame) {
            try {
                stream.Write(frame, 0, frame.Length);
                LastSendTime = LastActivityUtcTime = DateTime.UtcNow;
            } catch(Exception e) {
                Fail(e.Message);
            }
        }

        /// <summary>
        /// One received frame without its length, or null.
        /// </summary>
        public byte[] PopReceivedMessage() {
            byte[] frame;
            return received.TryDequeue(out frame) ? frame : null;
        }

        public void Close() {
            closed = true;
            state = NetworkState.NotConnected;
            if(client != null) {
                client.Close();
            }
        }

        private void Fail(string message) {
            if(!closed) {
                ErrorMessage = message;
                Log("!!! Connection failed: " + message);
                Close();
            }
        }

        private void Log(string message) {
            if(Logger != null) {
                Logger.LogNetwork(message);
            }
        }
    }
}
