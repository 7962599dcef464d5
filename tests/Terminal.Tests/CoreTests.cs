/*
 * Checks the terminal's shared core from inside the test process. Two tests write a line through a
 * logger and read it back from that day's file in the folder of its log type. The third builds the
 * settings databases from the seeded schema and checks what ApplicationConfig.Init loads. Each log
 * test writes a new Guid marker, so a line from an earlier run cannot satisfy it.
 */
using System;
using System.IO;
using System.Text;
using Terminal.Entities;
using Terminal.Service.Settings;
using Terminal.Service.Loging;
using Xunit;

namespace Terminal.Tests
{
    public class CoreTests
    {
        [Fact]
        public void LogLineLandsInItsDailyFileInCp1251()
        {
            // The Cyrillic text reads back intact only if the file is decoded as code page 1251,
            // which is what the assertions below check.
            string marker = "Платіж " + Guid.NewGuid().ToString("N");
            Logs.Main.Info("Перевірка {0}", marker);

            string file = Path.Combine(LogTypeDirectory.GetFullDirectory(LogType.Usual), DateTime.Now.ToString("yyyyMMdd") + ".log");
            byte[] bytes = File.ReadAllBytes(file);
            string text = Encoding.GetEncoding(1251).GetString(bytes);
            Assert.Contains("][Info][", text);
            Assert.Contains("Перевірка " + marker, text);
        }

        [Fact]
        public void RfidReaderLogLineLandsInItsOwnFolder()
        {
            // The marker is hex digits only, so reading the file with the default encoding finds
            // it whatever code page the log uses.
            string marker = Guid.NewGuid().ToString("N");
            Logs.RfidReader.Info("Картка {0}", marker);

            string file = Path.Combine(LogTypeDirectory.GetFullDirectory(LogType.RFIDReaders), DateTime.Now.ToString("yyyyMMdd") + ".log");
            Assert.Contains(marker, File.ReadAllText(file));
        }

        [Fact]
        public void ApplicationConfigInitLoadsTheSeededSettingsAndAddresses()
        {
            // The test runs in its output folder as a program runs in its own (Data is its sibling); TotalStorage
            // builds the databases there from 012's schema and seed, taken from the folder of Terminal.Shared.dll.
            string bin = AppContext.BaseDirectory, source = bin;
            // Walks up from the output folder to the first ancestor holding the storage project;
            // the copies overwrite so that reruns do not fail on files already there.
            while (!Directory.Exists(Path.Combine(source, "012_TerminalProvidersStorage")))
                source = Path.GetDirectoryName(source);
            foreach (var dir in new[] { "schema", "seed" })
                foreach (var file in Directory.GetFiles(Path.Combine(source, "012_TerminalProvidersStorage", dir)))
                    File.Copy(file, Path.Combine(Directory.CreateDirectory(Path.Combine(bin, dir)).FullName, Path.GetFileName(file)), true);
            // Init reads the kiosk's version from TerminalUI.exe in the work folder.
            File.Copy(Path.Combine(bin, "TerminalUI.dll"), Path.Combine(Environment.CurrentDirectory, "TerminalUI.exe"), true);

            ApplicationConfig.Instance.Init();

            Assert.Equal("point1", ApplicationConfig.Instance.Point.Login);
            Assert.Equal(ServerInterface.Working, ApplicationConfig.Instance.NetworkSettings.UsedServer);
            Assert.Equal("http://127.0.0.1:8090/", ApplicationConfig.Instance.IP["Billing1"].Domain);
        }
    }
}
