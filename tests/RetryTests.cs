/*
 * Drives DalneTec against a loopback EchoServer and a listener that never answers. Typed commands
 * (wait, redirect, drop) steer the server's next reply or connections. Each test runs frames on
 * the calling thread until a condition holds, then checks the recorder's events, logs and fatal
 * errors.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using com.torvinex.network;
using GameServer;
using Xunit;

namespace tests {
    /// <summary>
    /// Retry, redirect, timeout, disconnect and pause paths through DalneTec.
    /// </summary>
    public class RetryTests : IDisposable {
        /// <summary>
        /// Port 0 binds a free loopback port; Port reads back the one chosen.
        /// </summary>
        readonly EchoServer server = new EchoServer(0);
        readonly Recorder recorder = new Recorder();
        readonly TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
        DalneTec network;

        /// <summary>
        /// xUnit constructs this class for each test and calls Dispose after it, so no server,
        /// listener or network is shared between tests.
        /// </summary>
        public RetryTests() {
            network = Frames.Create(server.Port, recorder);
            // Never accepts: the system completes each connection, and nothing answers.
            silent.Start();
        }

        public void Dispose() {
            network.Dispose();
            silent.Stop();
        }

        int SilentPort { get { return ((IPEndPoint)silent.LocalEndpoint).Port; } }

        /// <summary>
        /// Connects and sends a call that the server answers with GW_WAIT_AND_RETRY, so it stays
        /// in flight until its 200 ms timeout.
        /// </summary>
        Reply SendAnsweredWithWait(string text) {
            Frames.ConnectAndEcho(network);
            // Affects only the next reply, since Serve clears nextReply once it has used it.
            server.Command("wait");
            var reply = Frames.Send(network, text, 200);
            // Waiting for the log line makes sure the wait reply was handled before the caller
            // goes on.
            Assert.True(Frames.RunUntil(() => recorder.LogCount("--- GatewayStatus.GW_WAIT_AND_RETRY") > 0));
            return reply;
        }

        [Fact]
        public void WaitAndRetryReplyResendsInFlightCallFirstAfterItsTimeout() {
            Frames.ConnectAndEcho(network);
            server.Command("wait");
            var first = Frames.Send(network, "a", 200);
            var second = Frames.Send(network, "b");

            // Replies are handled in the order sent, so the first is in when the second comes.
            Assert.True(Frames.RunUntil(() => second.response != null));
            Assert.Equal("a", first.Text);
            // The wait reply makes the client close and reconnect once, after which a is resent
            // and echoed back.
            Assert.Equal(new[] { "close", "reconnect" }, recorder.events);
            // One wait log, since the resent call gets a normal reply.
            Assert.Equal(1, recorder.LogCount("--- GatewayStatus.GW_WAIT_AND_RETRY"));
        }

        [Fact]
        public void CallResentWhenFramesRunOnAnotherThreadIsAnswered() {
            var reply = SendAnsweredWithWait("a");

            // The call's token was made on this thread; the resend logs it on a new one.
            bool answered = false;
            // RunFrame resumes coroutines on whatever thread calls it, so every frame of the
            // resend runs on this new thread.
            var frames = new Thread(() => answered = Frames.RunUntil(() => reply.response != null));
            frames.Start();
            frames.Join();
            Assert.True(answered);
            Assert.Equal("a", reply.Text);
        }

        [Fact]
        public void LostConnectionReconnectsAndDropsCancelledInFlightCall() {
            var cancelled = SendAnsweredWithWait("a");
            // Cancelled while in flight, so after the reconnect it must get no reply.
            cancelled.call.Cancel();
            // Closing the server's streams makes the client's reader fail, which the client sees
            // as a lost connection.
            server.Command("drop");
            var next = Frames.Send(network, "b");

            Assert.True(Frames.RunUntil(() => next.response != null));
            Assert.Contains("reconnect", recorder.events);
            Assert.Null(cancelled.response);
            // A reconnect that succeeds raises no fatal error.
            Assert.Empty(recorder.fatalErrors);
        }

        [Fact]
        public void ResponseTimeoutRetriesThenFatalTimeout() {
            // The silent listener completes the connection but never sends a frame, so the call
            // can only time out.
            network.Config.port = SilentPort;
            network.Connect();
            var call = Frames.Send(network, "a", 100);

            Assert.True(Frames.RunUntil(() => recorder.fatalErrors.Count > 0));
            Assert.Equal(new[] { NetworkErrorType.TIMEOUT }, recorder.fatalErrors);
            // Three closes: each timed-out attempt closes the connection before the next one, and
            // the last ends in TIMEOUT.
            Assert.Equal(3, recorder.events.FindAll(e => e == "close").Count);
            Assert.Null(call.response);
        }

        [Fact]
        public void RedirectMovesToNewServerAndPort443TurnsSslOn() {
            var other = new EchoServer(0);
            Frames.ConnectAndEcho(network);
            // The reply to a becomes GW_REDIRECT naming the second server, which the test expects
            // to answer a.
            server.Command("redirect 127.0.0.1 " + other.Port);
            var reply = Frames.Send(network, "a");

            Assert.True(Frames.RunUntil(() => reply.response != null));
            Assert.Equal(other.Port, network.Config.port);
            // A redirect to a port other than 443 leaves SSL off.
            Assert.False(network.Config.useSsl);

            other.Command("redirect 127.0.0.1 443");
            Frames.Send(network, "b");
            // Only the configuration change is awaited; the test needs no server on port 443.
            Assert.True(Frames.RunUntil(() => network.Config.port == 443));
            Assert.True(network.Config.useSsl);
        }

        [Fact]
        public void UndecodableFrameClosesForRetry() {
            TcpClient peer = null;
            Task.Run(() => {
                peer = silent.AcceptTcpClient();
                // Frame of 4 bytes holding a header length of -1.
                peer.GetStream().Write(new byte[] { 0, 0, 0, 4, 255, 255, 255, 255 });
            });
            network.Config.port = SilentPort;
            // With no retries, the first decode failure is fatal.
            network.Config.retryCount = 0;
            network.Connect();

            Assert.True(Frames.RunUntil(() => recorder.fatalErrors.Count > 0));
            Assert.Equal(new[] { NetworkErrorType.DECODE }, recorder.fatalErrors);
            // The bad frame closes the connection once and is not followed by a reconnect.
            Assert.Equal(new[] { "close" }, recorder.events);
        }

        [Fact]
        public void DisconnectCancelsQueuedAndInFlightCalls() {
            network.Config.port = SilentPort;
            network.Connect();
            var inFlight = Frames.Send(network, "a");
            // Nothing ever answers, so a stays in flight while b, c and d wait in the queue
            // unsent.
            Assert.True(Frames.RunUntil(() => inFlight.call.Status == NetworkCallStatus.Sent));
            var queued = new[] { Frames.Send(network, "b"), Frames.Send(network, "c"), Frames.Send(network, "d") };

            network.Disconnect();
            // Disconnect cancels the calls at once; no frame runs before these checks.
            Assert.Equal(NetworkCallCancelledReason.DisconnectedBeforeReceivedReply, inFlight.call.CancelledReason);
            foreach(var reply in queued) {
                Assert.Equal(NetworkCallStatus.Cancelled, reply.call.Status);
                Assert.Equal(NetworkCallCancelledReason.DisconnectedBeforeSent, reply.call.CancelledReason);
            }
            Assert.Equal(0, network.NumberOfRequestsInQueue);
            Assert.Equal(1, recorder.disconnected);
        }

        [Fact]
        public void PauseClosesConnectionAndResumeReconnectsAndSends() {
            // The test relies on this flag for Pause to close the connection.
            network.Config.disconnectOnPause = true;
            Frames.ConnectAndEcho(network);

            network.Pause();
            var reply = Frames.Send(network, "a");
            // Frames keep running while paused, and the queued call must get no reply.
            Frames.RunFor(200);
            Assert.Equal(NetworkState.NotConnected, network.ConnectionInfo.State);
            Assert.Null(reply.response);

            network.Resume();
            Assert.True(Frames.RunUntil(() => reply.response != null));
            // Resume reopens the connection once, and the queued call is answered after that.
            Assert.Equal(new[] { "reconnect" }, recorder.events);
        }

        [Fact]
        public void DisposeClosesConnectionAndStopsLoop() {
            Frames.ConnectAndEcho(network);

            network.Dispose();
            Frames.RunFor(200);
            // Dispose must leave the network false under its bool conversion, which a destroyed
            // engine object gives.
            Assert.False(network);
            Assert.Equal(NetworkState.NotConnected, network.ConnectionInfo.State);
            // A second Dispose must not throw.
            network.Dispose();
        }
    }
}
