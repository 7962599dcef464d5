// Stand-in for Apache.NMS (the ActiveMQ client library): only the members ClientMQ calls. It speaks
// STOMP 1.1 over TCP to the host and port of the URI (Debian's activemq broker, its stomp connector).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Apache.NMS
{
    public delegate void ExceptionListener(Exception exception);
    public delegate void ConnectionInterruptedListener();
    public delegate void ConnectionResumedListener();
    public delegate void MessageListener(IMessage message);

    public enum MsgDeliveryMode { Persistent, NonPersistent }
    public enum MsgPriority { Lowest, VeryLow, Low, AboveLow, BelowNormal, Normal, AboveNormal, High, VeryHigh, Highest }

    public class NMSException : Exception
    {
        public NMSException(string message, Exception inner = null) : base(message, inner) { }
    }

    public class NMSConnectionException : NMSException
    {
        public NMSConnectionException(string message, Exception inner = null) : base(message, inner) { }
    }

    public interface IDestination { }
    public interface ITopic : IDestination { string TopicName { get; } }

    public interface IMessage
    {
        string NMSMessageId { get; set; }
        MsgDeliveryMode NMSDeliveryMode { get; set; }
        MsgPriority NMSPriority { get; set; }
        DateTime NMSTimestamp { get; set; }
        string NMSType { get; set; }
    }

    public interface ITextMessage : IMessage { string Text { get; set; } }

    public interface IMessageConsumer : IDisposable { event MessageListener Listener; }

    public interface IMessageProducer : IDisposable
    {
        ITextMessage CreateTextMessage();
        void Send(IMessage message, MsgDeliveryMode deliveryMode, MsgPriority priority, TimeSpan timeToLive);
    }

    public interface ISession : IDisposable
    {
        ITopic GetTopic(string name);
        IMessageProducer CreateProducer(IDestination destination);
        IMessageConsumer CreateDurableConsumer(ITopic destination, string name, string selector, bool noLocal);
    }

    public interface IConnection : IDisposable
    {
        string ClientId { get; set; }
        event ExceptionListener ExceptionListener;
        event ConnectionInterruptedListener ConnectionInterruptedListener;
        event ConnectionResumedListener ConnectionResumedListener;
        void Start();
        ISession CreateSession();
    }

    public interface IConnectionFactory { IConnection CreateConnection(); }

    public class NMSConnectionFactory : IConnectionFactory
    {
        readonly Uri uri;
        // "activemq:tcp://host:port?options": the broker's address is the inner URI
        public NMSConnectionFactory(Uri uri) { this.uri = uri.Scheme == "activemq" ? new Uri(uri.OriginalString.Substring(9)) : uri; }
        /// <summary>
        /// Query options of the URI are ignored in this stub, while the real ActiveMQ factory
        /// applies them to the connection and transport.
        /// </summary>
        public IConnection CreateConnection() => new StompConnection(uri.Host, uri.Port);
    }

    class Topic : ITopic
    {
        public Topic(string name) { TopicName = name; }
        public string TopicName { get; }
    }

    class TextMessage : ITextMessage
    {
        public string NMSMessageId { get; set; }
        public MsgDeliveryMode NMSDeliveryMode { get; set; }
        public MsgPriority NMSPriority { get; set; }
        public DateTime NMSTimestamp { get; set; }
        public string NMSType { get; set; }
        public string Text { get; set; }
    }

    class StompConnection : IConnection, ISession
    {
        readonly string host;
        readonly int port;
        TcpClient tcp;
        Stream stream;
        readonly object writeLock = new object();
        readonly Dictionary<string, Consumer> consumers = new Dictionary<string, Consumer>();
        volatile bool closed;

        public StompConnection(string host, int port) { this.host = host; this.port = port; }

        public string ClientId { get; set; }
        public event ExceptionListener ExceptionListener;
        public event ConnectionInterruptedListener ConnectionInterruptedListener;
        public event ConnectionResumedListener ConnectionResumedListener;

        public void Start()
        {
            try
            {
                tcp = new TcpClient(host, port);
                stream = tcp.GetStream();
                var headers = new Dictionary<string, string> { ["accept-version"] = "1.1", ["host"] = host, ["heart-beat"] = "0,0" };
                if (ClientId != null) headers["client-id"] = ClientId;
                Write("CONNECT", headers, null);
                var reply = ReadFrame();
                if (reply == null || reply.Command != "CONNECTED")
                    throw new NMSConnectionException("STOMP CONNECT refused: " + (reply == null ? "closed" : reply.Body));
            }
            catch (SocketException e)
            {
                throw new NMSConnectionException(e.Message, e);
            }
            new Thread(ReadLoop) { IsBackground = true, Name = "stomp-" + ClientId }.Start();
        }

        /// <summary>
        /// Every call returns the connection itself as the session, whereas the real CreateSession
        /// gives a new session each time. Disposing a session here therefore closes the whole
        /// connection.
        /// </summary>
        public ISession CreateSession() => this;
        public ITopic GetTopic(string name) => new Topic(name);
        public IMessageProducer CreateProducer(IDestination destination) => new Producer(this, (ITopic)destination);

        public IMessageConsumer CreateDurableConsumer(ITopic destination, string name, string selector, bool noLocal)
        {
            var consumer = new Consumer(this, name);
            lock (consumers) consumers[name] = consumer;
            var headers = new Dictionary<string, string>
            {
                ["id"] = name, ["destination"] = "/topic/" + destination.TopicName, ["ack"] = "auto",
                ["activemq.subscriptionName"] = name, ["selector"] = selector
            };
            if (noLocal) headers["activemq.noLocal"] = "true";
            Write("SUBSCRIBE", headers, null);
            return consumer;
        }

        internal void Send(ITopic topic, ITextMessage m, MsgDeliveryMode mode, MsgPriority priority, TimeSpan ttl)
        {
            var headers = new Dictionary<string, string>
            {
                ["destination"] = "/topic/" + topic.TopicName, ["persistent"] = (mode == MsgDeliveryMode.Persistent).ToString().ToLower(),
                ["priority"] = ((int)priority).ToString(), ["content-type"] = "text/plain;charset=utf-8",
                ["expires"] = ((long)(DateTime.UtcNow + ttl - new DateTime(1970, 1, 1)).TotalMilliseconds).ToString()
            };
            if (m.NMSType != null) headers["type"] = m.NMSType;
            if (m.NMSMessageId != null) headers["correlation-id"] = m.NMSMessageId;
            Write("SEND", headers, m.Text ?? "");
        }

        internal void Unsubscribe(string id)
        {
            lock (consumers) consumers.Remove(id);
            if (!closed && stream != null) Write("UNSUBSCRIBE", new Dictionary<string, string> { ["id"] = id }, null);
        }

        void Write(string command, Dictionary<string, string> headers, string body)
        {
            var sb = new StringBuilder(command).Append('\n');
            byte[] data = body == null ? new byte[0] : Encoding.UTF8.GetBytes(body);
            foreach (var h in headers) sb.Append(h.Key).Append(':').Append(Escape(h.Value)).Append('\n');
            if (body != null) sb.Append("content-length:").Append(data.Length).Append('\n');
            sb.Append('\n');
            lock (writeLock)
            {
                if (stream == null) throw new NMSException("The connection is already closed!");
                byte[] head = Encoding.UTF8.GetBytes(sb.ToString());
                stream.Write(head, 0, head.Length);
                stream.Write(data, 0, data.Length);
                stream.WriteByte(0);
                stream.Flush();
            }
        }

        static string Escape(string v) => v.Replace("\\", "\\\\").Replace("\n", "\\n").Replace(":", "\\c");
        static string Unescape(string v) => v.Replace("\\c", ":").Replace("\\n", "\n").Replace("\\\\", "\\");

        class Frame
        {
            public string Command;
            public readonly Dictionary<string, string> Headers = new Dictionary<string, string>();
            public string Body;
        }

        string ReadLine()
        {
            var bytes = new List<byte>();
            int b;
            while ((b = stream.ReadByte()) != '\n')
            {
                if (b < 0) return null;
                if (b != '\r') bytes.Add((byte)b);
            }
            return Encoding.UTF8.GetString(bytes.ToArray());
        }

        Frame ReadFrame()
        {
            string line;
            do { line = ReadLine(); if (line == null) return null; } while (line.Length == 0 || line == "\0");
            var frame = new Frame { Command = line.TrimStart('\0') };
            while ((line = ReadLine()) != null && line.Length > 0)
            {
                int i = line.IndexOf(':');
                if (i > 0 && !frame.Headers.ContainsKey(line.Substring(0, i)))
                    frame.Headers[line.Substring(0, i)] = Unescape(line.Substring(i + 1));
            }
            var body = new List<byte>();
            if (frame.Headers.TryGetValue("content-length", out string len))
            {
                var buf = new byte[int.Parse(len)];
                for (int read = 0, n; read < buf.Length; read += n)
                    if ((n = stream.Read(buf, read, buf.Length - read)) <= 0) return null;
                body.AddRange(buf);
                stream.ReadByte();
            }
            else
                for (int b; (b = stream.ReadByte()) > 0;) body.Add((byte)b);
            frame.Body = Encoding.UTF8.GetString(body.ToArray());
            return frame;
        }

        void ReadLoop()
        {
            try
            {
                Frame f;
                while ((f = ReadFrame()) != null)
                {
                    if (f.Command == "ERROR") throw new NMSException(f.Headers.TryGetValue("message", out var msg) ? msg : f.Body);
                    if (f.Command != "MESSAGE") continue;
                    Consumer c;
                    lock (consumers) consumers.TryGetValue(f.Headers.TryGetValue("subscription", out var id) ? id : "", out c);
                    // In this stub NMSTimestamp is the local receive time rather than the
                    // message's timestamp, and delivery mode and priority stay at their defaults.
                    c?.Deliver(new TextMessage
                    {
                        Text = f.Body, NMSMessageId = f.Headers.TryGetValue("message-id", out var mid) ? mid : null,
                        NMSType = f.Headers.TryGetValue("type", out var type) ? type : null, NMSTimestamp = DateTime.Now
                    });
                }
                if (!closed) throw new NMSConnectionException("The connection is already closed!");
            }
            catch (Exception e)
            {
                if (closed) return;
                ConnectionInterruptedListener?.Invoke();
                ExceptionListener?.Invoke(e);
            }
        }

        public void Dispose()
        {
            if (closed) return;
            closed = true;
            try { if (stream != null) Write("DISCONNECT", new Dictionary<string, string>(), null); } catch (Exception) { }
            tcp?.Close();
            stream = null;
        }

        class Producer : IMessageProducer
        {
            readonly StompConnection connection;
            readonly ITopic topic;
            public Producer(StompConnection connection, ITopic topic) { this.connection = connection; this.topic = topic; }
            public ITextMessage CreateTextMessage() => new TextMessage();
            public void Send(IMessage message, MsgDeliveryMode deliveryMode, MsgPriority priority, TimeSpan timeToLive)
                => connection.Send(topic, (ITextMessage)message, deliveryMode, priority, timeToLive);
            /// <summary>
            /// Disposing a producer does nothing in this stub, unlike the real library, which
            /// closes the producer.
            /// </summary>
            public void Dispose() { }
        }

        class Consumer : IMessageConsumer
        {
            readonly StompConnection connection;
            readonly string id;
            public Consumer(StompConnection connection, string id) { this.connection = connection; this.id = id; }
            public event MessageListener Listener;
            internal void Deliver(IMessage m) => Listener?.Invoke(m);
            public void Dispose() => connection.Unsubscribe(id);
        }
    }
}
