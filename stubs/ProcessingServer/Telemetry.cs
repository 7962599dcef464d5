// Stand-in for the processing centre: the telemetry socket Monitor1 (frames as AsyncTcpClient writes them:
// FF FF <uint16 length> <protobuf Message{Type, Data}>), commands also over MQ (the broker's CommandR topic of the point),
// and the Updater1 socket (JSON Request -> Response, then close).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using Apache.NMS;
using ProtoBuf;
using Terminal.Entities;
using Terminal.Providers.Network;

namespace ProcessingServer
{
    [ProtoContract]
    public class Message
    {
        [ProtoMember(1)] public int Type { get; set; }   // 0 Event, 1 Command, 2 EventAck, 3 CommandAck
        [ProtoMember(2)] public byte[] Data { get; set; }
    }

    [ProtoContract]
    public class Answer
    {
        [ProtoMember(1)] public ulong Id { get; set; }
        [ProtoMember(2)] public bool Success { get; set; }
        [ProtoMember(3)] public string Message { get; set; }
    }

    /// <summary>An event as ClientMQ sends it (Terminal.Entities.Event's wire tags; Value travels in Buff).</summary>
    [ProtoContract]
    public class TerminalEvent
    {
        [ProtoMember(1)] public ulong ID { get; set; }
        [ProtoMember(2)] public EventCreator Creator { get; set; }
        [ProtoMember(3)] public EventType Type { get; set; }
        [ProtoMember(4)] public string Date { get; set; }
        [ProtoMember(5)] public byte[] Buff { get; set; }
        [ProtoMember(6)] public ushort PointId { get; set; }
        [ProtoMember(7)] public ushort MemberId { get; set; }
    }

    public sealed partial class Server
    {
        TcpListener monitor, updater;
        readonly List<NetworkStream> terminals = new List<NetworkStream>();
        readonly ConcurrentQueue<CommandExecuter> pending = new ConcurrentQueue<CommandExecuter>();
        /// <summary>Events received over Monitor1 (each was acked).</summary>
        public ConcurrentQueue<TerminalEvent> Events { get; } = new ConcurrentQueue<TerminalEvent>();
        /// <summary>Ids of pushed commands the terminal confirmed (CommandAck).</summary>
        public ConcurrentQueue<uint> Delivered { get; } = new ConcurrentQueue<uint>();
        /// <summary>Answers (CommandAnswer events) to the commands this server pushed, in arrival order.</summary>
        public ConcurrentQueue<CommandAnswer> Answers { get; } = new ConcurrentQueue<CommandAnswer>();
        readonly ConcurrentDictionary<uint, CommandExecuter> pushed = new ConcurrentDictionary<uint, CommandExecuter>();
        public string CommandsFile => Path.Combine(Dir, "commands.txt");
        volatile bool stopping;

        void StartSockets()
        {
            monitor = new TcpListener(IPAddress.Loopback, Port + 1);
            updater = new TcpListener(IPAddress.Loopback, Port + 2);
            monitor.Start();
            updater.Start();
            new Thread(() => Accept(monitor, Telemetry)) { IsBackground = true, Name = "monitor1" }.Start();
            new Thread(() => Accept(updater, Updater)) { IsBackground = true, Name = "updater1" }.Start();
            new Thread(WatchCommandsFile) { IsBackground = true, Name = "commands" }.Start();
        }

        void StopSockets()
        {
            stopping = true;
            monitor.Stop();
            updater.Stop();
            lock (terminals) foreach (var t in terminals) t.Close();
        }

        static void Accept(TcpListener listener, Action<TcpClient> serve)
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); } catch (Exception) { return; }
                new Thread(() => { try { serve(client); } catch (Exception e) { Console.Error.WriteLine(e); } finally { client.Close(); } }) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Queues a command for the terminal, e.g. "ItemChangeState type=3 id=1 enable=0" (type by CommandType name or number,
        /// then key=value parameters); it is sent at once to a connected terminal, else when one connects. Returns its id.
        /// </summary>
        public uint PushCommand(string line)
        {
            var command = NewCommand(line);
            pending.Enqueue(command);
            FlushCommands();
            return command.CommandId;
        }

        /// <summary>
        /// Publishes a command the way ClientMQ takes it from the broker (the MQ address): JSON CommandExecuter on the
        /// topic CommandR.{MemberId}.{Id} of the first point of data.json. The terminal answers it over Monitor1.
        /// </summary>
        public uint PushCommandOverMq(string line)
        {
            var command = NewCommand(line);
            var point = (Data("Points") as JsonArray)[0];
            var mq = Addresses()["MQ"];
            using (var connection = new NMSConnectionFactory(new Uri($"activemq:tcp://{mq.Domain}:{mq.Port}")).CreateConnection())
            {
                connection.Start();
                var session = connection.CreateSession();
                var producer = session.CreateProducer(session.GetTopic($"CommandR.{point["MemberId"]}.{point["Id"]}"));
                var message = producer.CreateTextMessage();
                message.Text = command.ToString();
                producer.Send(message, MsgDeliveryMode.Persistent, MsgPriority.Normal, TimeSpan.FromMinutes(5));
            }
            return command.CommandId;
        }

        /// <summary>A line of commands.txt or --command: "mq " before it sends it over MQ, else over Monitor1.</summary>
        public uint Push(string line) => line.StartsWith("mq ") ? PushCommandOverMq(line.Substring(3)) : PushCommand(line);

        CommandExecuter NewCommand(string line)
        {
            var parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var command = new CommandExecuter
            {
                CommandId = (uint)(NewId() % uint.MaxValue),
                CommandType = (CommandType)Enum.Parse(typeof(CommandType), parts[0]),
                Params = parts.Skip(1).Select(p => p.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : ""),
            };
            pushed[command.CommandId] = command;
            Record("Command", JsonNode.Parse(command.ToString()).AsObject());
            return command;
        }

        void FlushCommands()
        {
            lock (terminals)
            {
                if (terminals.Count == 0) return;
                while (pending.TryDequeue(out var command))
                    foreach (var t in terminals.ToList())
                        try { Write(t, new Message { Type = 1, Data = Proto(command) }); }
                        catch (Exception) { terminals.Remove(t); }
            }
        }

        void WatchCommandsFile()
        {
            while (!stopping)
            {
                Thread.Sleep(500);
                try
                {
                    if (!File.Exists(CommandsFile)) continue;
                    string[] lines = File.ReadAllLines(CommandsFile);
                    File.Delete(CommandsFile);
                    foreach (var l in lines.Where(l => l.Trim().Length > 0)) Push(l.Trim());
                }
                catch (Exception e) { Console.Error.WriteLine(e.Message); }
            }
        }

        static byte[] Proto(object o)
        {
            using (var ms = new MemoryStream()) { Serializer.Serialize(ms, o); return ms.ToArray(); }
        }

        static T Unproto<T>(byte[] b)
        {
            using (var ms = new MemoryStream(b ?? new byte[0])) return Serializer.Deserialize<T>(ms);
        }

        static void Write(NetworkStream s, Message m)
        {
            byte[] payload = Proto(m);
            var frame = new byte[payload.Length + 4];
            frame[0] = frame[1] = 0xFF;
            BitConverter.GetBytes((ushort)payload.Length).CopyTo(frame, 2);
            payload.CopyTo(frame, 4);
            lock (s) s.Write(frame, 0, frame.Length);
        }

        static byte[] ReadExactly(Stream s, int n)
        {
            var b = new byte[n];
            for (int read = 0, r; read < n; read += r)
                if ((r = s.Read(b, read, n - read)) <= 0) return null;
            return b;
        }

        void Telemetry(TcpClient client)
        {
            var s = client.GetStream();
            lock (terminals) terminals.Add(s);
            FlushCommands();
            try
            {
                byte[] head;
                while (!stopping && (head = ReadExactly(s, 4)) != null)
                {
                    if (head[0] != 0xFF || head[1] != 0xFF) return;
                    var message = Unproto<Message>(ReadExactly(s, BitConverter.ToUInt16(head, 2)));
                    if (message.Type == 3)
                        Delivered.Enqueue((uint)Unproto<Answer>(message.Data).Id);
                    else if (message.Type == 0)
                    {
                        var ev = Unproto<TerminalEvent>(message.Data);
                        Events.Enqueue(ev);
                        Record("Event", new JsonObject { ["ID"] = ev.ID, ["Type"] = (int)ev.Type, ["Date"] = ev.Date, ["PointId"] = ev.PointId });
                        TryAnswer(ev);
                        Write(s, new Message { Type = 2, Data = Proto(new Answer { Id = ev.ID, Success = true }) });
                    }
                }
            }
            finally
            {
                lock (terminals) terminals.Remove(s);
            }
        }

        // A CommandAnswer event (its Buff is the protobuf CommandAnswer) for a command this server pushed.
        void TryAnswer(TerminalEvent ev)
        {
            if (ev.Buff == null) return;
            CommandAnswer answer;
            try { answer = Unproto<CommandAnswer>(ev.Buff); } catch (Exception) { return; }
            if (answer == null || !pushed.ContainsKey(answer.CommandId)) return;
            Answers.Enqueue(answer);
            Record("CommandAnswer", new JsonObject { ["CommandId"] = answer.CommandId, ["State"] = answer.State.ToString(), ["Message"] = answer.Message, ["Type"] = answer.Type });
        }

        // UpdaterHelper.VerifyUpdating: Request {Type, Value {VersionSoft, Beta}} -> Response {Type, Value Version {VersionSoft, Length, MD5}}
        void Updater(TcpClient client)
        {
            var s = client.GetStream();
            var enc = CodePages();
            var buffer = new List<byte>();
            JsonObject request = null;
            var chunk = new byte[4096];
            while (request == null)
            {
                int n = s.Read(chunk, 0, chunk.Length);
                if (n <= 0) return;
                buffer.AddRange(chunk.Take(n));
                try { request = JsonNode.Parse(enc.GetString(buffer.ToArray())).AsObject(); } catch (Exception) { }
            }
            var wanted = request["Value"] as JsonObject;
            string version = NewestVersion((string)wanted?["VersionSoft"], (bool?)wanted?["Beta"] ?? false, out string file);
            var response = version == null
                ? new JsonObject { ["Type"] = "NotNecessaryUpdate" }
                : new JsonObject
                {
                    ["Type"] = "Success",
                    ["Value"] = new JsonObject { ["VersionSoft"] = version, ["Length"] = new FileInfo(file).Length, ["MD5"] = Convert.ToBase64String(MD5.HashData(File.ReadAllBytes(file))) }
                };
            byte[] reply = enc.GetBytes(response.ToJsonString());
            s.Write(reply, 0, reply.Length);
        }

        static Encoding CodePages()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(1251);
        }
    }
}
