/*
 * Checks a network built by Frames.Create from connect to its end. With a listening port it must
 * report connected exactly once and stay Connected. With nothing listening it must fail through
 * its retries into a single DISCONNECT fatal error and never report connected.
 */
using System.Net;
using System.Net.Sockets;
using com.torvinex.network;
using Xunit;

namespace tests {
    public class ConnectTests {
        [Fact]
        public void ConnectFiresConnectedOnce() {
            // Port 0 lets the system pick a free port. The listener never accepts, but the system
            // still completes the TCP handshake, which is all Connect waits for.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var recorder = new Recorder();
            var network = Frames.Create(((IPEndPoint)listener.LocalEndpoint).Port, recorder);

            network.Connect();
            Assert.True(Frames.RunUntil(() => recorder.connected > 0));
            // Extra frames give a second connected callback time to show up before the count is
            // checked.
            Frames.RunFor(100);

            Assert.Equal(1, recorder.connected);
            Assert.Equal(NetworkState.Connected, network.ConnectionInfo.State);
            network.Dispose();
            listener.Stop();
        }

        [Fact]
        public void NoServerEndsInFatalErrorAfterRetries() {
            var recorder = new Recorder();
            // No listener is started on this port, so each connect attempt fails.
            var network = Frames.Create(Frames.FreePort(), recorder);

            network.Connect();
            Assert.True(Frames.RunUntil(() => recorder.fatalErrors.Count > 0));
            Frames.RunFor(100);

            // One disconnect log per failed attempt: the first try and each retry before giving
            // up.
            Assert.Equal(3, recorder.LogCount("Disconnected: "));
            Assert.Equal(1, recorder.disconnected);
            Assert.Equal(new[] { NetworkErrorType.DISCONNECT }, recorder.fatalErrors);
            Assert.Equal(0, recorder.connected);
            network.Dispose();
        }
    }
}
