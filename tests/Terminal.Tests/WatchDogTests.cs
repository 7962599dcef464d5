using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Terminal.Entities;
using WatchDog;
using Xunit;

namespace Terminal.Tests
{
    public class WatchDogTests
    {
        [Fact]
        public void PingsKeepTheTimerAliveAndSilenceRaisesAppDontReply()
        {
            var server = new TCP_Server();
            var fired = new ManualResetEventSlim();
            server.AppDontReply += fired.Set;
            server.TimerWaitEvent.Interval = 1500;
            server.TimerWaitEvent.Start();

            for (int i = 0; i < 10; i++)
            {
                TcpClientForWatchdog.Send(i == 5 ? "pay" : null);
                Thread.Sleep(300);
            }
            Assert.False(fired.IsSet);
            Assert.True(fired.Wait(5000));
        }

        [Fact]
        public void UpdaterMovesThePackageIntoProgramWithBackup()
        {
            string build = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../work/Program"));
            string root = Directory.CreateTempSubdirectory("updater").FullName;
            string updates = Directory.CreateDirectory(Path.Combine(root, "Data/Updates")).FullName;
            string program = Directory.CreateDirectory(Path.Combine(root, "Program")).FullName;
            foreach (var dll in Directory.GetFiles(build, "*.dll"))
                File.Copy(dll, Path.Combine(program, Path.GetFileName(dll)));
            foreach (var f in new[] { "Updater.exe", "Terminal.Shared.dll", "Newtonsoft.Json.dll" })
                File.Copy(Path.Combine(build, f), Path.Combine(updates, f));
            File.WriteAllText(Path.Combine(program, "settings.txt"), "old");
            File.WriteAllText(Path.Combine(updates, "settings.txt"), "new");
            Directory.CreateDirectory(Path.Combine(updates, "Content"));
            File.WriteAllText(Path.Combine(updates, "Content/theme.json"), "{}");

            var p = Process.Start(new ProcessStartInfo("mono", "Updater.exe 1.2.3") { WorkingDirectory = updates });
            Assert.True(p.WaitForExit(60000));

            Assert.Equal("new", File.ReadAllText(Path.Combine(program, "settings.txt")));
            Assert.Equal("old", File.ReadAllText(Path.Combine(root, "Data/BackUp/1.2.3/settings.txt")));
            Assert.True(File.Exists(Path.Combine(program, "Content/theme.json")));
        }
    }
}
