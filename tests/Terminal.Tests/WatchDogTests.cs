/*
 * Exercises WatchDog parts in-process and as child processes. TcpClientForWatchdog pings feed
 * TCP_Server's reply timer. Updater.exe, run under mono, installs a package from Data/Updates into
 * Program. InternetTrafficAccounting adds a Traffics row, read back with the sqlite3 tool. The
 * updater tests build a fresh temp tree each, with an "old" installed settings.txt and a "new" one
 * in the package.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using NetworkInterface = System.Net.NetworkInformation.NetworkInterface;
using System.Reflection;
using System.Threading;
using Terminal.Entities;
using WatchDog;
using Xunit;

namespace Terminal.Tests
{
    /// <summary>Run alone: TCP_Server must hear no other test's pings, and WatchDog writes Traffics with the sqlite3
    /// tool while nothing else may hold Settings.sqlite.</summary>
    [CollectionDefinition(nameof(WatchDogTests), DisableParallelization = true), Collection(nameof(WatchDogTests))]
    public class WatchDogTests
    {
        [Fact]
        public void PingsKeepTheTimerAliveAndSilenceRaisesAppDontReply()
        {
            var server = new TCP_Server();
            var fired = new ManualResetEventSlim();
            server.AppDontReply += fired.Set;
            // A 1.5 s timeout against pings every 300 ms. While pings arrive the timer must stay
            // quiet; once they stop, AppDontReply must fire within 5 s.
            server.TimerWaitEvent.Interval = 1500;
            server.TimerWaitEvent.Start();

            for (int i = 0; i < 10; i++)
            {
                // The ping at i == 5 carries "pay" and the others null; both kinds must keep the
                // timer from firing.
                TcpClientForWatchdog.Send(i == 5 ? "pay" : null);
                Thread.Sleep(300);
            }
            // The loop lasts 10 × 300 ms = 3 s, twice the interval, so a timer the pings didn't
            // reset would already have fired.
            Assert.False(fired.IsSet);
            Assert.True(fired.Wait(5000));
        }

        [Fact]
        public void UpdaterMovesThePackageIntoProgramWithBackup()
        {
            var (root, updates, program) = UpdatePackage();
            Directory.CreateDirectory(Path.Combine(updates, "Content"));
            File.WriteAllText(Path.Combine(updates, "Content/theme.json"), "{}");
            // The script runs from Data/Updates, so ../../Program/setup.log lands in the installed
            // Program folder. The test expects the log there and the script gone from the package.
            File.WriteAllText(Path.Combine(updates, "setup.sh"), "echo ran > ../../Program/setup.log");

            // Program holds no WatchDog.exe, so the restart step starts nothing (CI runs as root)
            RunUpdater(updates);

            Assert.Equal("new", File.ReadAllText(Path.Combine(program, "settings.txt")));
            // The replaced file's previous content is expected under Data/BackUp/1.2.3, the
            // version passed to Updater.exe.
            Assert.Equal("old", File.ReadAllText(Path.Combine(root, "Data/BackUp/1.2.3/settings.txt")));
            Assert.True(File.Exists(Path.Combine(program, "Content/theme.json")));
            Assert.True(File.Exists(Path.Combine(program, "setup.log")) && !File.Exists(Path.Combine(updates, "setup.sh")));
        }

        // A package's setup.exe that ends with exit code 0 lets the update go on
        [Fact]
        public void UpdaterGoesOnAfterSetupExeSucceeds()
        {
            var (root, updates, program) = UpdatePackage();
            File.WriteAllText(Path.Combine(root, "setup.cs"), "class Setup { static void Main() { } }");
            // mcs compiles an empty Main into Data/Updates/setup.exe, which exits with code 0; the
            // compile must finish within 60 s.
            Assert.True(Process.Start(new ProcessStartInfo("mcs", "-out:Data/Updates/setup.exe setup.cs") { WorkingDirectory = root }).WaitForExit(60000));

            RunUpdater(updates);

            Assert.Equal("new", File.ReadAllText(Path.Combine(program, "settings.txt")));
        }

        // A scratch Data/Updates beside Program: the built Updater.exe and a settings.txt, "new" in the package and "old" installed
        static (string root, string updates, string program) UpdatePackage()
        {
            // Five levels up from the test output directory is taken as the repository root, whose
            // work/Program holds the built Updater.exe.
            string build = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../work/Program"));
            string root = Directory.CreateTempSubdirectory("updater").FullName;
            string updates = Directory.CreateDirectory(Path.Combine(root, "Data/Updates")).FullName;
            string program = Directory.CreateDirectory(Path.Combine(root, "Program")).FullName;
            File.Copy(Path.Combine(build, "Updater.exe"), Path.Combine(updates, "Updater.exe"));
            File.WriteAllText(Path.Combine(program, "settings.txt"), "old");
            File.WriteAllText(Path.Combine(updates, "settings.txt"), "new");
            return (root, updates, program);
        }

        static void RunUpdater(string updates)
        {
            // Runs from the package folder with the version as its only argument. Only a finish
            // within 60 s is checked, not the exit code.
            var p = Process.Start(new ProcessStartInfo("mono", "Updater.exe 1.2.3") { WorkingDirectory = updates });
            Assert.True(p.WaitForExit(60000));
        }

        static string Sql(string sql)
        {
            // The database path is relative to the test process's working directory. Trim strips
            // the trailing newline sqlite3 prints.
            var start = new ProcessStartInfo("sqlite3") { ArgumentList = { "../Data/Settings.sqlite", sql }, RedirectStandardOutput = true };
            using var p = Process.Start(start);
            return p.StandardOutput.ReadToEnd().Trim();
        }

        [Fact]
        public void SaveWritesTheInterfaceCountersToTraffics()
        {
            ScratchWorkFolder.Init();
            var accounting = new InternetTrafficAccounting();
            // stand-in for the modem's interface (ppp0 or enx...): an interface this machine has
            string name = NetworkInterface.GetAllNetworkInterfaces().First(x => x.NetworkInterfaceType != NetworkInterfaceType.Loopback && x.OperationalStatus == OperationalStatus.Up).Name;
            // _nameEthernet is private, so reflection aims the accounting at the first
            // non-loopback interface that is up. First throws if there is none.
            typeof(InternetTrafficAccounting).GetField("_nameEthernet", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(accounting, name);
            string before = Sql("SELECT count(*) FROM Traffics");

            accounting.Save();

            Assert.Equal(int.Parse(before) + 1, int.Parse(Sql("SELECT count(*) FROM Traffics")));
            // sqlite3 prints the comparison Input > 0 as 1 and joins columns with |, so a row with
            // nonzero input dated today reads as 1|yyyy-MM-dd.
            Assert.Equal("1|" + DateTime.Now.ToString("yyyy-MM-dd"), Sql("SELECT Input > 0, Date FROM Traffics ORDER BY Id DESC LIMIT 1"));
        }
    }
}
