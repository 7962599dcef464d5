using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using SharpCompress.Common;
using SharpCompress.Writers;
using Terminal.Entities;
using Terminal.Providers;
using Terminal.Providers.Network;
using Terminal.Providers.Network.AsyncTelemetry;
using Terminal.Service.Settings;
using Xunit;

namespace Terminal.Tests
{
    /// <summary>
    /// The kiosk against the stand-in processing centre (stubs/ProcessingServer) on 127.0.0.1, started
    /// once for these tests in a scratch folder with a copy of its data.json.
    /// </summary>
    [Collection("network")]
    public class NetworkTests
    {
        const int Port = 18190;
        static readonly Lazy<ProcessingServer.Server> _server = new Lazy<ProcessingServer.Server>(() =>
        {
            // The server's folder is scratch; the kiosk runs in the test folder as the other tests do (databases in ../Data).
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            string dir = Directory.CreateTempSubdirectory("processing").FullName;
            File.Copy(Path.Combine(AppContext.BaseDirectory, "data.json"), Path.Combine(dir, "data.json"));
            var server = ProcessingServer.Server.Start(Port, Path.Combine(dir, "data.json"));
            var config = ApplicationConfig.Instance;
            config.IP = server.Addresses().ToDictionary(a => a.Key, a => new IP_address { Domain = a.Value.Domain, Port = a.Value.Port });
            config.Point = new Point { Id = 1, MemberId = 1, Login = "point1", Password = "point1pass", Version = "1.0.0", PingInterval = 10 };
            config.NetworkSettings = new NetworkSettings { TelemetryTopic = "TelemetryB", UsedServer = ServerInterface.Working };
            return server;
        });

        static ProcessingServer.Server Server => _server.Value;

        static T WaitFor<T>(Func<T> probe, int seconds = 90) where T : class
        {
            for (var until = DateTime.Now.AddSeconds(seconds); DateTime.Now < until; Thread.Sleep(200))
            {
                var found = probe();
                if (found != null) return found;
            }
            return null;
        }

        [Fact]
        public void CommandPushedOverTelemetryIsParsedExecutedAndAnswered()
        {
            var server = Server;
            string logs = Path.Combine(ApplicationConfig.Instance.WorkDir, "Logs", "NetTest");
            Directory.CreateDirectory(logs);
            File.WriteAllText(Path.Combine(logs, DateTime.Now.ToString("yyyyMMdd") + ".log"), "[10:00:00] лог терміналу\n", Encoding.GetEncoding(1251));
            uint upload = server.PushCommand("UploadLogs type=NetTest from=" + DateTime.Now.ToString("yyyy-MM-dd") + " to=" + DateTime.Now.ToString("yyyy-MM-dd"));
            uint unknown = server.PushCommand("CleanLogs");
            Assert.NotNull(ClientMQ.Instance);

            var done = WaitFor(() => server.Answers.FirstOrDefault(a => a.CommandId == upload && a.State == CommandState.DoneSuccessful));
            Assert.NotNull(done);
            Assert.Contains(upload, server.Delivered);
            var file = WaitFor(() => Directory.GetFiles(Path.Combine(server.Dir, "uploads", "logs")).FirstOrDefault(f => f.Contains("-" + upload + "-")), 5);
            Assert.Contains("лог терміналу", File.ReadAllText(file, Encoding.GetEncoding(1251)));
            // A command with no class is answered Failed (Parser finds no "<Type>Command").
            Assert.NotNull(WaitFor(() => server.Answers.FirstOrDefault(a => a.CommandId == unknown && a.State == CommandState.Failed)));
        }

        [Fact]
        public void EventReachesServerAndIsAcknowledged()
        {
            var server = Server;
            Assert.NotNull(ClientMQ.Instance);
            Assert.NotNull(WaitFor(() => AsyncTcpClient.Instance.Connected ? "" : null));
            var ev = new Event(1) { Creator = EventCreator.Terminal, Type = EventType.Ping, Date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), PointId = 1, MemberId = 1 };
            var frame = ProtobufConvertor.Serialize(new Message { Type = MessageType.Event, Data = ProtobufConvertor.Serialize(ev) });

            Assert.True(AsyncTcpClient.Instance.Send(frame, ev.ID));
            Assert.Contains(server.Events, e => e.ID == ev.ID && e.Type == EventType.Ping);
        }

        [Fact]
        public void UpdatePackageOfferedByServerIsDownloadedAndUnpacked()
        {
            var server = Server;
            string updates = Path.Combine(Directory.GetParent(ApplicationConfig.Instance.WorkDir).FullName, "Data", "Updates");
            var command = new UpdateCommand();
            command.Execute();
            Assert.Equal(CommandState.Error, command.State);   // nothing newer than 1.0.0 on the server yet (204)

            string repo = Path.Combine(server.Dir, "updates", "stable");
            Directory.CreateDirectory(repo);
            var tar = new MemoryStream();
            using (var writer = WriterFactory.Open(tar, ArchiveType.Tar, new WriterOptions(CompressionType.None) { LeaveStreamOpen = true }))
                writer.Write("readme.txt", new MemoryStream(Encoding.UTF8.GetBytes("версія 1.2.0")), DateTime.Now);
            File.WriteAllBytes(Path.Combine(repo, "1.2.0.tar.lzma"), Helper.CompressToLzma(tar.ToArray()));

            command = new UpdateCommand();
            command.Execute();
            Assert.Equal("версія 1.2.0", File.ReadAllText(Path.Combine(updates, "readme.txt")));
            Assert.Equal("Нема в архіві файлу Updater.exe", command.RuntimeMessage);
        }
    }
}
