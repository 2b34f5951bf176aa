/*
 * Each test builds a fresh network through Frames.Create against an EchoServer and records every
 * outgoing frame through OnSend. It then drives the network by running engine frames with
 * Frames.RunUntil until a condition holds or five seconds pass. xUnit makes a new ServerTests for
 * each test and calls Dispose after it, so no network or sent list carries over between tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using com.torvinex.network;
using com.torvinex.network.proto;
using GameServer;
using Xunit;

namespace tests {
    /// <summary>
    /// Requests, replies and pushes through DalneTec against the stand-in server.
    /// </summary>
    public class ServerTests : IDisposable {
        readonly EchoServer server = new EchoServer(0);
        readonly Recorder recorder = new Recorder();
        /// <summary>
        /// Holds each raw frame passed to OnSend, so tests can count exactly what went out.
        /// </summary>
        readonly List<byte[]> sent = new List<byte[]>();
        readonly DalneTec network;

        public ServerTests() {
            network = Frames.Create(server.Port, recorder);
            network.OnSend = sent.Add;
        }

        public void Dispose() {
            network.Dispose();
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RequestGetsItsReply(bool useCompression) {
            network.Config.useCompression = useCompression;
            network.Connect();
            var reply = Frames.Send(network, "hello");
            // No frame has run yet, so the request still sits in the queue.
            Assert.Equal(1, network.NumberOfRequestsInQueue);

            Assert.True(Frames.RunUntil(() => reply.response != null));
            Assert.Equal("hello", reply.Text);
            Assert.Equal(useCompression, reply.response.header.compressed);
            Assert.Equal(0, network.NumberOfRequestsInQueue);
            var frame = Assert.Single(sent);
            // The first four bytes of a frame hold the length of the rest, so a 20-byte frame must
            // start with 16.
            Assert.Equal(frame.Length - 4, NetworkUtils.byteArrayToInt(frame));
        }

        [Fact]
        public void PushGoesToItsServiceThenCatchAllThenLogger() {
            var news = new List<string>();
            var others = new List<string>();
            Action<NetworkResponse> catchAll = push => others.Add(push.header.service);
            network.RegisterPushMessageCallback("news", push => news.Add(System.Text.Encoding.UTF8.GetString(push.payload)));
#pragma warning disable CS0618 // the obsolete catch-all is still served
            // The catch-all gets only pushes whose service has no registered callback, which is
            // why "news" lands in news alone.
            network.OnPushMessageReceived += catchAll;
            // One round trip first, so the server knows the client before it is told to push.
            Frames.ConnectAndEcho(network);

            server.Command("push news hello");
            server.Command("push other hi");
            Assert.True(Frames.RunUntil(() => news.Count + others.Count == 2));
            Assert.Equal(new[] { "hello" }, news);
            Assert.Equal(new[] { "other" }, others);

            network.OnPushMessageReceived -= catchAll;
#pragma warning restore CS0618
            server.Command("push other hi");
            // With the catch-all removed, an unrouted push reaches the logger as an error.
            Assert.True(Frames.RunUntil(() => recorder.errors.Count > 0));
            Assert.EndsWith("registered to service: other", recorder.errors[0]);
        }

        [Fact]
        public void CancelledQueuedCallIsNeverSent() {
            var cancelled = Frames.Send(network, "never");
            // Cancelled before Connect, while the call is still queued.
            cancelled.call.Cancel();
            var kept = Frames.Send(network, "kept");
            network.Connect();

            Assert.True(Frames.RunUntil(() => kept.response != null));
            // Gives the cancelled call time to go out if it would, so the single sent frame proves
            // it never did.
            Frames.RunFor(100);
            Assert.Single(sent);
            Assert.Null(cancelled.response);
            Assert.Equal(NetworkCallCancelledReason.ApplicationRequestedCancellation, cancelled.call.CancelledReason);
        }

        [Fact]
        public void IdleConnectionSendsPing() {
            network.Config.keepAliveTimer = 100;
            network.Connect();

            Assert.True(Frames.RunUntil(() => sent.Count > 0));
            var frame = sent[0];
            // Frame layout is total length, then header length, each four bytes, then the header
            // bytes.
            var headerData = frame.Skip(8).Take(NetworkUtils.byteArrayToInt(frame.Skip(4).ToArray())).ToArray();
            Assert.Equal("ping", network.Config.headerExternalizer.Parse<ClientServerMessageHeader>(headerData).service);
            Assert.True(Frames.RunUntil(() => network.NumberOfRequestsInQueue == 0));
        }

        [Fact]
        public void FlushCallsBlockingWaitsForRepliesAndRunsListeners() {
            network.Connect();
            // Waits for OnNetworkConnected so both requests go over an open connection.
            Assert.True(Frames.RunUntil(() => recorder.connected > 0));
            var first = Frames.Send(network, "a");
            var second = Frames.Send(network, "b");

            // The second argument asks for listeners to run, so the Text values below are set
            // without running frames.
            Assert.True(network.FlushCallsBlocking(5, true));
            Assert.Equal("a", first.Text);
            Assert.Equal("b", second.Text);
        }
    }
}
