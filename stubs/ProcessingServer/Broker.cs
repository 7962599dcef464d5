// Stand-in for the processing centre: its MQ broker, Debian's activemq with the STOMP connector of
// stubs/Apache.NMS/activemq.xml on 127.0.0.1 (data in activemq/ beside the data file).
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace ProcessingServer
{
    public sealed partial class Server
    {
        const string ActiveMqHome = "/usr/share/activemq";
        Process broker;

        /// <summary>Port of the MQ address the server hands out (connection plan, Addresses) and of the broker it starts.</summary>
        public int MqPort { get; set; } = 61613;

        /// <summary>Starts the broker on 127.0.0.1:MqPort (once) and waits until it takes connections.</summary>
        public void StartBroker()
        {
            if (broker != null) return;
            int port = MqPort;
            // The shell becomes the broker (exec); a watcher beside it ends the broker when this process is gone, also when
            // it is killed without ProcessExit (a test host).
            var start = new ProcessStartInfo("sh")
            {
                ArgumentList = { "-c", "(while kill -0 " + Environment.ProcessId + " 2>/dev/null && kill -0 $$ 2>/dev/null; do sleep 1; done; kill $$ 2>/dev/null) & exec java \"$@\"",
                    "sh", "-Dactivemq.base=" + Path.Combine(Dir, "activemq"), "-Dactivemq.home=" + ActiveMqHome, "-Dstomp.port=" + port,
                    "-jar", ActiveMqHome + "/bin/activemq.jar", "start", "xbean:file:" + Path.Combine(AppContext.BaseDirectory, "activemq.xml") },
                RedirectStandardOutput = true, RedirectStandardError = true,
            };
            broker = Process.Start(start);
            broker.BeginOutputReadLine();
            broker.BeginErrorReadLine();
            AppDomain.CurrentDomain.ProcessExit += (s, e) => StopBroker();
            for (var until = DateTime.Now.AddSeconds(60); ; Thread.Sleep(500))
                try { using (new TcpClient("127.0.0.1", port)) break; }
                catch (SocketException) when (DateTime.Now < until && !broker.HasExited) { }
        }

        void StopBroker()
        {
            try { if (broker != null && !broker.HasExited) broker.Kill(true); } catch (Exception) { }
        }
    }
}
