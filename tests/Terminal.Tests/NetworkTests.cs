using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SharpCompress.Common;
using SharpCompress.Writers;
using Terminal.Engine;
using Terminal.Entities;
using Terminal.ManagerApplication;
using Terminal.Providers;
using Terminal.Providers.Network;
using Terminal.Providers.Network.AsyncTelemetry;
using Terminal.Providers.Storage;
using Terminal.Service.Settings;
using Xunit;

// The tests share the kiosk's singletons (ApplicationConfig, TotalStorage, ClientMQ) and several reload or repoint
// them (ApplicationConfig.Init, the stand-in's addresses): run one test at a time so none changes them under another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Terminal.Tests
{
    /// <summary>
    /// The stand-in processing centre (stubs/ProcessingServer) on a free port, started once a test run in a scratch
    /// folder with a copy of its data.json; PointKioskAt() points the kiosk's addresses (and the point, when none is
    /// loaded) at it, because other tests reload ApplicationConfig.
    /// </summary>
    public static class StandInServer
    {
        static readonly Lazy<ProcessingServer.Server> _server = new Lazy<ProcessingServer.Server>(() =>
        {
            ScratchWorkFolder.Init();
            var server = ScratchWorkFolder.StartServer();
            server.MqPort = server.Port + 4;   // its own MQ broker (the MQ test starts it): kiosks and other runs here use :61613
            return server;
        });

        public static ProcessingServer.Server PointKioskAt()
        {
            var server = _server.Value;
            var config = ApplicationConfig.Instance;
            var ip = new Dictionary<string, IP_address>(config.IP ?? new Dictionary<string, IP_address>());
            foreach (var a in server.Addresses()) ip[a.Key] = new IP_address { Domain = a.Value.Domain, Port = a.Value.Port };
            config.IP = ip;
            if (config.Point == null || config.Point.Id == 0)
                config.Point = new Point { Id = 1, MemberId = 1, Login = "point1", Password = "point1pass", PingInterval = 10 };
            config.NetworkSettings = config.NetworkSettings ?? new NetworkSettings { TelemetryTopic = "TelemetryB", UsedServer = ServerInterface.Working };
            RuntimeHelpers.RunClassConstructor(typeof(ClientMQ).TypeHandle);
            return server;
        }
    }

    [Collection("Processing")]
    public class NetworkTests
    {
        static ProcessingServer.Server Server => StandInServer.PointKioskAt();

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
        public void CommandsPushedOverTelemetryAreParsedExecutedAndAnswered()
        {
            ApplicationConfig.Instance.Init();
            var server = Server;
            string logs = Path.Combine(ApplicationConfig.Instance.WorkDir, "Logs", "NetTest");
            Directory.CreateDirectory(logs);
            File.WriteAllText(Path.Combine(logs, DateTime.Now.ToString("yyyyMMdd") + ".log"), "[10:00:00] лог терміналу\n", Encoding.GetEncoding(1251));
            // As at start: the loader puts the dictionary in storage, the settings read it from there; the kiosk idles on its main menu.
            Loader.Instance.LoadDictionary(out _, out Task stored);
            stored.Wait();
            ApplicationConfig.Instance.Dictionaries.Dictionary.Items = TotalStorage.Instance.ItemsData.Load();
            InterfaceSettings.CurentPage = InterfacePage.Main;
            int restarts = 0;
            Manager.RestartHandler += _ => restarts++;
            Func<uint, CommandState, CommandAnswer> answered = (id, state) => WaitFor(() => server.Answers.FirstOrDefault(a => a.CommandId == id && a.State == state));

            uint upload = server.PushCommand("UploadLogs type=NetTest from=" + DateTime.Now.ToString("yyyy-MM-dd") + " to=" + DateTime.Now.ToString("yyyy-MM-dd"));
            uint unknown = server.PushCommand("CleanLogs");
            uint state = server.PushCommand("ItemChangeState type=3 id=1 enable=0");
            Assert.NotNull(ClientMQ.Instance);

            Assert.NotNull(answered(upload, CommandState.DoneSuccessful));
            Assert.Contains(upload, server.Delivered);
            var file = WaitFor(() => Directory.EnumerateFiles(server.Dir, "*", SearchOption.AllDirectories).FirstOrDefault(f => f.Contains("-" + upload + "-")), 5);
            Assert.Contains("лог терміналу", File.ReadAllText(file, Encoding.GetEncoding(1251)));
            // A command with no class is answered Failed (Parser finds no "<Type>Command").
            Assert.NotNull(answered(unknown, CommandState.Failed));
            Assert.NotNull(answered(state, CommandState.Done));
            Assert.Equal(ItemStatus.Disabled, TotalStorage.Instance.ItemsData.Load().Single(i => i.Id == 1).Status);

            // Both ask for a restart: commands that do not lock the screen are skipped after them, so they come last.
            uint restart = server.PushCommand("Restart");
            uint load = server.PushCommand("LoadOperators types=16");
            Assert.NotNull(answered(restart, CommandState.Executed));
            Assert.NotNull(answered(load, CommandState.Successfull));
            Assert.Equal(ItemStatus.Enabled, TotalStorage.Instance.ItemsData.Load().Single(i => i.Id == 1).Status);
            var storage = TotalStorage.Instance;
            Assert.Equal((1, 16), (storage.CommissionData.Count(CommissionType.Personal), storage.HotlinkData.Count()));
            Assert.NotNull(WaitFor(() => restarts > 0 ? "" : null, 30));
        }

        // The loaders' give-up paths: the processing centre's address points where nothing listens
        static void WithProcessingUnreachable(Action run)
        {
            _ = Server;
            ApplicationConfig.Instance.IP["Billing1"] = new IP_address { Domain = "http://127.0.0.1:9/", Port = 9 };
            try { run(); }
            finally { StandInServer.PointKioskAt(); }
        }

        [Fact]
        public void LoadWishesGivesUpWhenProcessingIsUnreachable()
        {
            var command = new LoadWishesCommand();
            WithProcessingUnreachable(() => Assert.True(Task.Run(command.Execute).Wait(TimeSpan.FromSeconds(60))));
            Assert.Equal(CommandState.Error, command.State);
        }

        [Fact]
        public void LoadHotlinksKeepsTheStoredTemplatesWhenProcessingIsUnreachable()
        {
            _ = Server;
            TotalStorage.Instance.TemplateData.Store(new TemplateGroup { TemplateId = 77, Image = "", Operators = new ushort[0], Items = new ushort[0] });
            WithProcessingUnreachable(() => new LoadHotlinksCommand().Execute());
            Assert.Contains(TotalStorage.Instance.TemplateData.Load(), t => t.TemplateId == 77);
        }

        [Fact]
        public void LoadOperatorsFailsWhenTheHotlinksNeverArrive()
        {
            var command = new LoadOperatorsCommand { Params = new Dictionary<string, string> { ["types"] = "6" } };
            WithProcessingUnreachable(command.Execute);
            Assert.Equal(CommandState.Failed, command.State);
        }

        [Fact]
        public void CommandPublishedOverMqIsParsedAndAnswered()
        {
            var server = Server;
            server.StartBroker();
            Assert.NotNull(ClientMQ.Instance);
            // The kiosk takes its command topic when it connects to the broker (it tries every 80 s); a topic keeps nothing before.
            var sent = new List<uint>();
            Assert.NotNull(WaitFor(() =>
            {
                sent.Add(server.PushCommandOverMq("ItemChangeState type=3 id=1 enable=1"));
                Thread.Sleep(10000);
                return server.Answers.FirstOrDefault(a => sent.Contains(a.CommandId) && a.State == CommandState.Processing);
            }, 150));
        }

        [Fact]
        public void UploadLogsFailsWhenTheServerAnswersWithAnError()
        {
            _ = Server;
            string logs = Path.Combine(ApplicationConfig.Instance.WorkDir, "Logs", "NetTest");
            Directory.CreateDirectory(logs);
            File.WriteAllText(Path.Combine(logs, DateTime.Now.ToString("yyyyMMdd") + ".log"), "[10:00:00] лог терміналу\n", Encoding.GetEncoding(1251));
            string day = DateTime.Now.ToString("yyyy-MM-dd");
            var command = new UploadLogsCommand { Params = new Dictionary<string, string> { ["type"] = "NetTest", ["from"] = day, ["to"] = day } };
            // Nothing listens there: SendDataToServer answers with an Error response
            ApplicationConfig.Instance.IP["HttpUpdater"] = new IP_address { Domain = "http://127.0.0.1:9", Port = 9 };
            try { command.Execute(); }
            finally { StandInServer.PointKioskAt(); }
            Assert.Equal(CommandState.Error, command.State);
        }

        // The connection report (CON_SUCCESS) and the interface statistics take the active interface's IPv4 address
        [Fact]
        public void ActiveInternetInterfaceGivesItsIPv4Address()
        {
            bool anyUp = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces().Any(x => x.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Ethernet &&
                x.GetIPProperties().UnicastAddresses.Any(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork));
            Assert.Equal(anyUp, SupportConnection.GetActiveInternetInterface().IP != null);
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

        // A telemetry client of its own (not the kiosk's singleton), its private fields set as a connect sets them
        static AsyncTcpClient TelemetryClient(params (string Field, object Value)[] fields)
        {
            var client = (AsyncTcpClient)Activator.CreateInstance(typeof(AsyncTcpClient), true);
            foreach (var (field, value) in fields)
                typeof(AsyncTcpClient).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(client, value);
            return client;
        }

        [Fact]
        public void SendThatCompletesLaterIsReportedSent()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { SendBufferSize = 4096 };
            socket.Connect(listener.LocalEndpoint);
            var client = TelemetryClient(("_socket", socket));
            using var peer = listener.AcceptSocket();
            // The peer reads slowly, so each frame waits for room in the buffers and its send completes on another thread
            new Thread(() => { var b = new byte[4096]; try { while (peer.Receive(b) > 0) Thread.Sleep(1); } catch (Exception) { } }) { IsBackground = true }.Start();
            try
            {
                for (int i = 0; i < 20; i++)
                    Assert.True(client.Send(new byte[60000 + i]));
            }
            finally { client.Dispose(); listener.Stop(); }
        }

        // After ten failed connects the client resolves its domain again; a resolve that gives nothing keeps the addresses it had
        [Fact]
        public void TelemetryReconnectKeepsItsAddressesWhenTheDomainNoLongerResolves()
        {
            _ = Server;
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var client = TelemetryClient(("_addresses", new[] { IPAddress.Loopback }), ("_port", ((IPEndPoint)listener.LocalEndpoint).Port),
                ("_remoteEP", listener.LocalEndpoint), ("_unSuccessfullyConnectedCounter", (byte)11));
            ApplicationConfig.Instance.IP["Monitor1"] = new IP_address { Domain = "monitor.invalid", Port = 1 };
            try
            {
                Task.Run(() => typeof(AsyncTcpClient).GetMethod("Connect", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(client, null));
                Assert.NotNull(WaitFor(() => client.Connected ? "" : null, 30));
            }
            finally { StandInServer.PointKioskAt(); client.Dispose(); listener.Stop(); }
        }

        [Fact]
        public void UpdatePackageOfferedByServerIsDownloadedAndUnpacked()
        {
            var server = Server;
            string updates = Path.Combine(Directory.GetParent(ApplicationConfig.Instance.WorkDir).FullName, "Data", "Updates");
            var command = new UpdateCommand();
            command.Execute();
            Assert.Equal(CommandState.Error, command.State);   // nothing offered on the server yet (204)

            string repo = Path.Combine(server.Dir, "updates", "stable");
            Directory.CreateDirectory(repo);
            var tar = new MemoryStream();
            using (var writer = WriterFactory.Open(tar, ArchiveType.Tar, new WriterOptions(CompressionType.None) { LeaveStreamOpen = true }))
                writer.Write("readme.txt", new MemoryStream(Encoding.UTF8.GetBytes("версія 99.2.0")), DateTime.Now);
            File.WriteAllBytes(Path.Combine(repo, "99.2.0.tar.lzma"), Helper.CompressToLzma(tar.ToArray()));

            command = new UpdateCommand();
            command.Execute();
            Assert.Equal("версія 99.2.0", File.ReadAllText(Path.Combine(updates, "readme.txt")));
            Assert.Equal("Нема в архіві файлу Updater.exe", command.RuntimeMessage);
        }
    }
}
