using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using com.torvinex.network;
using com.torvinex.network.proto;
using UnityEngine;

// The engine stand-in runs every coroutine on the thread that runs the frames: one test at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace tests {
    /// <summary>
    /// Records what the network reports, as a game's listener and logger would.
    /// </summary>
    class Recorder : NetworkListener, INetworkLoggable {
        public int connected, disconnected;
        /// <summary>
        /// "close" for each OnNetworkCloseForRetry, "reconnect" for each OnNetworkConnectedAfterRetry.
        /// </summary>
        public List<string> events = new List<string>();
        public List<NetworkErrorType> fatalErrors = new List<NetworkErrorType>();
        public List<string> logs = new List<string>();
        public List<string> errors = new List<string>();

        public void OnNetworkConnected() { connected++; }
        public void OnNetworkDisconnected() { disconnected++; }
        public void LogNetwork(string message) { lock(logs) { logs.Add(message); } }
        public void LogNetworkError(string message) { errors.Add(message); }

        public int LogCount(string prefix) {
            lock(logs) { return logs.FindAll(line => line.StartsWith(prefix)).Count; }
        }
    }

    class Reply : INetworkResponseListener {
        public INetworkCall call;
        public NetworkResponse response;
        public int timeout;

        public void OnNetworkResponse(NetworkResponse response) { this.response = response; }
        public int TimeoutMilliseconds { get { return timeout; } }
        public string Text { get { return Encoding.UTF8.GetString(response.payload); } }
    }

    static class Frames {
        /// <summary>
        /// Does the engine's part: runs frames until the condition holds or the time is up.
        /// </summary>
        public static bool RunUntil(Func<bool> condition, int timeoutMs = 5000) {
            var clock = Stopwatch.StartNew();
            while(!condition()) {
                if(clock.ElapsedMilliseconds > timeoutMs) {
                    return false;
                }
                Engine.RunFrame();
                Thread.Sleep(2);
            }
            return true;
        }

        public static void RunFor(int milliseconds) {
            var clock = Stopwatch.StartNew();
            RunUntil(() => clock.ElapsedMilliseconds > milliseconds, milliseconds + 1000);
        }

        /// <summary>
        /// A network joined as a game joins it, with small times so the suite stays quick.
        /// </summary>
        public static DalneTec Create(int port, Recorder recorder) {
            var network = DalneTec.Create(new NetworkConfiguration {
                host = "127.0.0.1", port = port, logger = recorder,
                connectionTimeout = 1000, retryWaitTime = 50, responseTimeout = 1000
            });
            network.NetworkListener = recorder;
            network.OnFatalError = recorder.fatalErrors.Add;
            network.OnNetworkCloseForRetry += time => recorder.events.Add("close");
            network.OnNetworkConnectedAfterRetry += time => recorder.events.Add("reconnect");
            return network;
        }

        /// <summary>
        /// Queues an echo request whose reply the returned listener keeps.
        /// </summary>
        public static Reply Send(INetwork network, string text, int timeoutMs = 0) {
            var reply = new Reply { timeout = timeoutMs };
            reply.call = network.Send(new ClientServerMessageHeader { service = "echo" }, Encoding.UTF8.GetBytes(text), reply);
            return reply;
        }

        /// <summary>
        /// Connects and makes one round trip, so the server knows the client.
        /// </summary>
        public static void ConnectAndEcho(DalneTec network) {
            network.Connect();
            var reply = Send(network, "first");
            Xunit.Assert.True(RunUntil(() => reply.response != null));
        }

        public static int FreePort() {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
