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
        int mqPort = 61613;

        /// <summary>Starts the broker on 127.0.0.1:port and waits until it takes connections; the MQ address then names it.</summary>
        public void StartBroker(int port)
        {
            var start = new ProcessStartInfo("java")
            {
                ArgumentList = { "-Dactivemq.base=" + Path.Combine(Dir, "activemq"), "-Dactivemq.home=" + ActiveMqHome, "-Dstomp.port=" + port,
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
            mqPort = port;
        }

        void StopBroker()
        {
            try { if (broker != null && !broker.HasExited) broker.Kill(true); } catch (Exception) { }
        }
    }
}
