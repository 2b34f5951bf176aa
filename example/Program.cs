// Does the engine's part for the library: creates the network, runs the frames, and sends each
// line typed on standard input as an "echo" request.
//   dotnet run --project example -- HOST PORT
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Threading;
using com.torvinex.network;
using com.torvinex.network.proto;
using UnityEngine;

class ConsoleLog : INetworkLoggable, NetworkListener {
    public void LogNetwork(string message) { Console.WriteLine("log: " + message); }
    public void LogNetworkError(string message) { Console.WriteLine("error: " + message); }
    public void OnNetworkConnected() { Console.WriteLine("connected"); }
    public void OnNetworkDisconnected() { Console.WriteLine("disconnected"); }
}

class PrintReply : INetworkResponseListener {
    public void OnNetworkResponse(NetworkResponse response) {
        Console.WriteLine("reply: " + Encoding.UTF8.GetString(response.payload));
    }

    public int TimeoutMilliseconds { get { return 0; } }
}

static class Program {
    static void Main(string[] args) {
        var log = new ConsoleLog();
        var network = DalneTec.Create(new NetworkConfiguration {
            host = args[0], port = int.Parse(args[1]), logger = log, useCompression = true
        });
        network.NetworkListener = log;
        network.OnFatalError = error => Console.WriteLine("fatal error: " + error);
        network.RegisterPushMessageCallback("news", push => Console.WriteLine("push news: " + Encoding.UTF8.GetString(push.payload)));
        network.Connect();

        var lines = new BlockingCollection<string>();
        new Thread(() => {
            string line;
            while((line = Console.ReadLine()) != null) {
                lines.Add(line);
            }
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();

        string typed;
        while(!lines.IsCompleted) {
            while(lines.TryTake(out typed)) {
                network.Send(new ClientServerMessageHeader { service = "echo" }, Encoding.UTF8.GetBytes(typed), new PrintReply());
            }
            Engine.RunFrame();
            Thread.Sleep(16);
        }

        // Input may end before the replies are in, as when it is piped: give them a few seconds.
        var clock = Stopwatch.StartNew();
        while(network.NumberOfRequestsInQueue > 0 && clock.ElapsedMilliseconds < 5000) {
            Engine.RunFrame();
            Thread.Sleep(16);
        }
        network.Disconnect();
        network.Dispose();
    }
}
