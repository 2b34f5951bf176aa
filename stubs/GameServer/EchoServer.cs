// Stand-in for the game's server, which is not rebuilt here: a small echo server on loopback that
// answers each framed request with its own payload and takes typed commands, one a line:
//   push SERVICE TEXT    a push with that service and TEXT as payload to every client
//   redirect HOST PORT   the next reply is GW_REDIRECT naming them
//   wait                 the next reply is GW_WAIT_AND_RETRY
//   drop                 closes every client connection
namespace GameServer {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using com.torvinex.network;
    using com.torvinex.network.proto;
    using com.torvinex.raksha;
    using com.torvinex.raksha.protobuf;

    public class EchoServer {
        private readonly TcpListener listener;
        private readonly List<Stream> clients = new List<Stream>();
        private readonly Externalizer externalizer = new ProtobufExternalizer();
        /// <summary>
        /// Set by redirect or wait; the next reply carries it instead of GW_OK.
        /// </summary>
        private ServerClientMessageHeader nextReply;

        public EchoServer(int port) {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(AcceptClients) { IsBackground = true }.Start();
        }

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public static void Main(string[] args) {
            var server = new EchoServer(int.Parse(args[0]));
            Console.WriteLine("listening on 127.0.0.1:" + server.Port);
            string line;
            while((line = Console.ReadLine()) != null) {
                server.Command(line);
            }
            // Without input it goes on serving until stopped.
            Thread.Sleep(Timeout.Infinite);
        }

        public void Command(string line) {
            var words = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            var command = words.Length > 0 ? words[0] : "";
            lock(clients) {
                if(command == "push" && words.Length == 3) {
                    var header = new ServerClientMessageHeader { service = words[1], tokenid = "push-" + words[1] };
                    foreach(var client in clients) {
                        Write(client, header, Encoding.UTF8.GetBytes(words[2]));
                    }
                } else if(command == "redirect" && words.Length == 3) {
                    nextReply = new ServerClientMessageHeader { status = GatewayStatus.GW_REDIRECT, redirectHost = words[1], redirectPort = int.Parse(words[2]) };
                } else if(command == "wait") {
                    nextReply = new ServerClientMessageHeader { status = GatewayStatus.GW_WAIT_AND_RETRY };
                } else if(command == "drop") {
                    clients.ForEach(client => client.Close());
                    clients.Clear();
                } else {
                    Console.WriteLine("commands: push SERVICE TEXT | redirect HOST PORT | wait | drop");
                }
            }
        }

        private void AcceptClients() {
            while(true) {
                var stream = listener.AcceptTcpClient().GetStream();
                lock(clients) {
                    clients.Add(stream);
                }
                new Thread(() => Serve(stream)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Request frame: 4-byte frame length, 4-byte header length, ClientServerMessageHeader, payload.
        /// </summary>
        private void Serve(Stream stream) {
            try {
                var lengthBytes = new byte[4];
                while(true) {
                    stream.ReadExactly(lengthBytes);
                    var frame = new byte[NetworkUtils.byteArrayToInt(lengthBytes)];
                    stream.ReadExactly(frame);
                    int headerLength = NetworkUtils.byteArrayToInt(frame);
                    var request = externalizer.Parse<ClientServerMessageHeader>(frame.Skip(4).Take(headerLength).ToArray());
                    var payload = frame.Skip(4 + headerLength).ToArray();
                    Console.WriteLine("request " + request.service + " " + request.tokenid + ", " + payload.Length + " bytes");
                    lock(clients) {
                        var reply = nextReply ?? new ServerClientMessageHeader();
                        nextReply = null;
                        reply.tokenid = request.tokenid;
                        reply.service = request.service;
                        reply.compressed = request.supportsCompression;
                        Write(stream, reply, request.supportsCompression ? Compress(payload) : payload);
                    }
                }
            } catch(Exception) {
                // The client went away, or drop closed it.
                lock(clients) {
                    clients.Remove(stream);
                }
            }
        }

        private void Write(Stream stream, ServerClientMessageHeader header, byte[] payload) {
            header.timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var headerData = externalizer.GetBytes(header);
            var body = NetworkUtils.intToByteArray(headerData.Length).Concat(headerData).Concat(payload).ToArray();
            try {
                stream.Write(NetworkUtils.intToByteArray(body.Length).Concat(body).ToArray());
            } catch(Exception) {
                // A closed client; its reader removes it.
            }
        }

        private static byte[] Compress(byte[] data) {
            var output = new MemoryStream();
            using(var gzip = new GZipStream(output, CompressionMode.Compress)) {
                gzip.Write(data, 0, data.Length);
            }
            return output.ToArray();
        }
    }
}
