// Stand-in for the processing centre (a server that commands the terminal), on 127.0.0.1 only:
//   HTTP  :port   POST /  billing JSON (dispatch on Command, see PROTOCOL.md), GET /connection-plan, GET /check-network,
//                 POST /prepare/{logs,clicks,file}, HEAD/GET /updater/new-version[-base64], /updater/patch[-base64], /download/file[-base64]
//   TCP   :port+1 Monitor1 telemetry (FF FF <len16> protobuf Message): events in and acked, operator commands out
//   MQ    with --mq: Debian's activemq on 127.0.0.1:61613 (STOMP); commands given as "mq <command>" are published
//         there on the topic CommandR.<member>.<point>
//   TCP   :port+2 Updater1 (JSON Request VerifyUpdate -> Response)
// Its data (points, dictionary, commissions, cashiers, accounts...) is read from data.json beside it; what it is
// sent is appended to records.jsonl in the same folder (read back at start); update packages are taken from updates/<repository>/.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace ProcessingServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 8090;
            string data = args.Length > 1 && !args[1].StartsWith("--") ? args[1] : Path.Combine(AppContext.BaseDirectory, "data.json");
            using (var server = Server.Start(port, data))
            {
                if (args.Contains("--mq")) server.StartBroker();
                for (int i = 0; i < args.Length - 1; i++)
                    if (args[i] == "--command") server.Push(args[i + 1]);
                Console.WriteLine($"Processing stand-in on http://127.0.0.1:{port}/ (Monitor1 :{port + 1}, Updater1 :{port + 2}), data {data}");
                Console.WriteLine($"Commands: --command \"[mq ]Type key=value ...\" or lines of that form in {server.CommandsFile} (\"mq \": over the MQ broker)");
                var stop = new ManualResetEventSlim();
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                stop.Wait();
            }
            return 0;
        }
    }
}
