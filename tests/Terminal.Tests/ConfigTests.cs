using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace Terminal.Tests
{
    /// <summary>
    /// The configurator (Windows Forms on Mono) started as the README starts it, from a scratch work folder,
    /// on an Xvfb display of its own. Mono makes every control an X window named by its text, so the tests
    /// press buttons by their text with xdotool and read what the program stored with sqlite3. Alone: its test print
    /// clears the CUPS queue and spool (lprm) under the printer test.
    /// </summary>
    [CollectionDefinition(nameof(ConfigTests), DisableParallelization = true)]
    [Collection(nameof(ConfigTests))]
    public class ConfigTests : IDisposable
    {
        readonly string _program = Directory.CreateTempSubdirectory("config").FullName + "/Program";
        readonly Process _xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -screen 0 1280x1024x24") { RedirectStandardOutput = true });
        readonly string _display;
        Process _config;

        public ConfigTests()
        {
            string build = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../work/Program"));
            foreach (var dir in new[] { "", "schema", "seed" })
            {
                Directory.CreateDirectory(Path.Combine(_program, dir));
                foreach (var file in Directory.GetFiles(Path.Combine(build, dir)).Where(f => new FileInfo(f).LinkTarget == null))
                    File.Copy(file, Path.Combine(_program, dir, Path.GetFileName(file)));
            }
            _display = ":" + _xvfb.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            if (_config != null && !_config.HasExited)
            {
                _config.Kill();
                _config.WaitForExit();
            }
            _xvfb.Kill();
            Directory.Delete(Path.GetDirectoryName(_program), true);
        }

        void Start(string args)
        {
            var info = new ProcessStartInfo("mono", "Terminal.Config.exe " + args) { WorkingDirectory = _program };
            info.Environment["DISPLAY"] = _display;
            info.Environment["MONO_IOMAP"] = "all";
            info.Environment["LPDEST"] = "config"; // lp prints to the test's queue whatever the default is
            _config = Process.Start(info);
        }

        string Run(string file, params string[] args)
        {
            var info = new ProcessStartInfo(file) { RedirectStandardOutput = true };
            foreach (var arg in args)
                info.ArgumentList.Add(arg);
            info.Environment["DISPLAY"] = _display;
            using var process = Process.Start(info);
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output.Trim();
        }

        string Find(string text) => Run("bash", "-c", "for w in $(xdotool search --onlyvisible --name .); do echo \"$w $(xdotool getwindowname $w)\"; done")
            .Split('\n').Select(line => line.Split(' ', 2)).FirstOrDefault(w => w.Length == 2 && w[1] == text)?[0];

        string Wait(string text)
        {
            for (int i = 0; i < 240; i++, Thread.Sleep(500))
                if (Find(text) is string window)
                    return window;
            throw new TimeoutException("no window \"" + text + "\"");
        }

        void Click(string text) => Run("xdotool", "mousemove", "--window", Wait(text), "5", "5", "click", "1");

        void Type(string window, string text)
        {
            Run("xdotool", "windowfocus", Wait(window));
            Thread.Sleep(500);
            Run("xdotool", "type", text);
        }

        void Key(string keys)
        {
            Run("xdotool", "windowfocus", Wait("Configurator"));
            Thread.Sleep(500);
            Run("xdotool", "key", keys);
        }

        void StartLoaded()
        {
            Start("ok nodebug");
            Wait("ГОТОВО"); // the device search has ended
            Click("OK");
            // the loading log takes the keyboard
            Run("xdotool", "mousemove", "--window", Wait("Ход загрузки"), "50", "50", "click", "1");
        }

        string Sql(string sql) => Run("sqlite3", Path.Combine(_program, "../Data/Settings.sqlite"), sql);

        [Fact]
        public void LoginRefusesAWrongPasswordAndTheDebugModeButtonExitsWith41()
        {
            Start("");
            Type("АВТОРИЗАЦИЯ", "9999");
            Click("Войти");
            Click("OK"); // "Неверный пароль"
            Type("АВТОРИЗАЦИЯ", "1234"); // the seeded point's ConfigPassword
            Click("Войти");
            Wait("ГОТОВО"); // the device search has ended
            Click("OK");
            Click("Режим отладки");
            Assert.True(_config.WaitForExit(30000));
            Assert.Equal(41, _config.ExitCode);
        }

        [Fact]
        public void ValidatorTestAcceptStartsAndStopsThenSaveStoresTheSettingsAndQueuesTheirSending()
        {
            StartLoaded();
            Key("F4"); // the bill validator tab (the seeded VirtualValidator)
            Click("Запуск");
            Click("Стоп");
            Wait("Запуск");

            Key("ctrl+s");
            // without a CUPS queue the printer page asks whether to save anyway
            for (int i = 0; i < 60 && !_config.WaitForExit(1000); i++)
                if (Find("Yes") is string yes)
                    Run("xdotool", "mousemove", "--window", yes, "5", "5", "click", "1");
            Assert.True(_config.HasExited);
            Assert.Equal(0, _config.ExitCode);
            Assert.Equal("CoinSettings", Sql("select Key from Settings where Key = 'CoinSettings'"));
            var task = Encoding.UTF8.GetString(Convert.FromBase64String(Sql("select Body from Task")));
            Assert.Contains("DepositedSendSettings", task);
        }

        // Settings saved with the testing server: loading them again keeps the tasks queued for the server
        [Fact]
        public void LoadingSettingsSavedWithTheTestingServerKeepsTheQueuedTasks()
        {
            var seed = Path.Combine(_program, "seed/NetworkSettings.json");
            File.WriteAllText(seed, File.ReadAllText(seed).Replace("\"UsedServer\": 1", "\"UsedServer\": 2"));
            StartLoaded();
            Key("ctrl+s");
            for (int i = 0; i < 60 && !_config.WaitForExit(1000); i++)
                if (Find("Yes") is string yes)
                    Run("xdotool", "mousemove", "--window", yes, "5", "5", "click", "1");
            var queued = Sql("select count(*) from Task");
            Assert.NotEqual("0", queued);

            StartLoaded();
            Assert.Equal(queued, Sql("select count(*) from Task"));
        }

        // The stored line width (33) is saved back as it was, whether the printer page takes the settings at the end of
        // loading (with the driver flag: no CUPS for this start, so the driver printer does not come up) or on opening
        // (loading had no port for them) with the driver flag or a protocol
        [Theory]
        [InlineData("StandardPrinter", "/dev/usb/lp0")]
        [InlineData("StandardPrinter", "")]
        [InlineData("VKP80", "")]
        public void SavingThePrinterPageKeepsTheStoredLineWidth(string name, string port)
        {
            var seed = Path.Combine(_program, "seed/PrinterSettings.json");
            File.WriteAllText(seed, File.ReadAllText(seed).Replace("StandardPrinter", name).Replace("/dev/usb/lp0", port).Replace("\"MaxLetterInLine\": 40", "\"MaxLetterInLine\": 33"));
            Environment.SetEnvironmentVariable("CUPS_SERVER", "/nonexistent"); // only the configurator's start takes it
            Start("ok nodebug");
            Environment.SetEnvironmentVariable("CUPS_SERVER", null);
            Wait("ГОТОВО");
            Click("OK");
            Run("xdotool", "mousemove", "--window", Wait("Ход загрузки"), "50", "50", "click", "1");
            Key("F5");
            Key("ctrl+s");
            for (int i = 0; i < 60 && !_config.WaitForExit(1000); i++)
                if (Find("Yes") is string yes)
                    Run("xdotool", "mousemove", "--window", yes, "5", "5", "click", "1");
            Assert.Contains("\"MaxLetterInLine\":33", Sql("select Value from Settings where Key = 'PrinterSettings'"));
        }

        // Needs a running cupsd with "FileDevice Yes" (see README): the test cheque goes to a queue with a file device
        [Fact]
        public void PrinterTabPrintsTheTestChequeThroughTheCupsDriver()
        {
            var dir = Path.GetDirectoryName(_program);
            File.WriteAllText(dir + "/raw.ppd", "*PPD-Adobe: \"4.3\"\n*FormatVersion: \"4.3\"\n*FileVersion: \"1.0\"\n*LanguageVersion: English\n" +
                "*LanguageEncoding: ISOLatin1\n*PCFileName: \"RAW.PPD\"\n*Manufacturer: \"Raw\"\n*Product: \"(Raw)\"\n*ModelName: \"Raw\"\n" +
                "*ShortNickName: \"Raw\"\n*NickName: \"Raw\"\n*cupsFilter: \"text/plain 0 gziptoany\"\n");
            Run("lpadmin", "-p", "config", "-E", "-v", $"file://{dir}/cheque.txt", "-P", dir + "/raw.ppd");
            try
            {
                StartLoaded();
                Key("F5");
                Click("Печать"); // "Печать через драйвер" is ticked for the seeded StandardPrinter
                for (int i = 0; i < 60 && !(File.Exists(dir + "/cheque.txt") && File.ReadAllText(dir + "/cheque.txt").Contains("Ще не вмерла")); i++)
                    Thread.Sleep(500);
                Assert.Contains("Ще не вмерла", File.ReadAllText(dir + "/cheque.txt"));
            }
            finally
            {
                Run("lpadmin", "-x", "config");
            }
        }
    }
}
