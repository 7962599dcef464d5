using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Terminal.Entities;
using Terminal.Providers.Storage;
using Xunit;

namespace Terminal.Tests
{
    /// <summary>
    /// The work folder the programs run in, made fresh once a test run: the test output folder is the Program
    /// folder (TotalStorage.WorkDir and the current folder, as for the Mono programs) and Root is its parent,
    /// whose Data gets the databases that TotalStorage builds from 012's schema (and the seed settings) at its
    /// first use, as the programs do. Call ScratchWorkFolder.Init() before the first use of TotalStorage or
    /// ApplicationConfig.
    /// </summary>
    public static class ScratchWorkFolder
    {
        static readonly Lazy<string> _root = new Lazy<string>(Create);

        public static string Root => _root.Value;

        public static string Init() => Root;

        static string Create()
        {
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            var program = Path.GetDirectoryName(typeof(TotalStorage).Assembly.Location);
            var root = Path.GetDirectoryName(program);
            foreach (var dir in new[] { Path.Combine(root, "Data"), Path.Combine(program, "ReserveCopies") })
                if (Directory.Exists(dir))
                    Directory.Delete(dir, true);
            // schema/ and seed/ come with the build (012's Storage.targets); from the sources if the build has none
            var source = program;
            while (!Directory.Exists(Path.Combine(source, "012_TerminalProvidersStorage")))
                source = Path.GetDirectoryName(source);
            foreach (var dir in new[] { "schema", "seed" })
                if (!Directory.Exists(Path.Combine(program, dir)))
                    CopyDirectory(Path.Combine(source, "012_TerminalProvidersStorage", dir), Path.Combine(program, dir));
            // ApplicationConfig reads the version from <work folder>/TerminalUI.exe, the kiosk's name in the work folder
            if (!File.Exists(Path.Combine(program, "TerminalUI.exe")))
                File.Copy(Path.Combine(program, "TerminalUI.dll"), Path.Combine(program, "TerminalUI.exe"));
            Environment.CurrentDirectory = program;
            RuntimeHelpers.RunClassConstructor(typeof(TotalStorage).TypeHandle);
            return root;
        }

        static void CopyDirectory(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
        }
    }

    [Serializable]
    public class StorageTaskTarget
    {
        public bool Send(string text) => text == "queued";
    }

    public class StorageTests
    {
        static TotalStorage Storage
        {
            get { ScratchWorkFolder.Init(); return TotalStorage.Instance; }
        }

        static void Sql(string db, string sql)
        {
            var start = new System.Diagnostics.ProcessStartInfo("sqlite3") { ArgumentList = { Path.Combine(ScratchWorkFolder.Root, "Data", db), sql } };
            System.Diagnostics.Process.Start(start).WaitForExit();
        }

        [Fact]
        public void SettingStoredLoadsBackAndIsRestoredFromItsReserveCopy()
        {
            Assert.Equal("VirtualPos", Storage.SettingsData.Load<PosSettings>().Protocol);

            Storage.SettingsData.Store(new NfcReaderSettings { UseNfcReader = true, Name = "Acs122u" });
            Assert.Equal("Acs122u", Storage.SettingsData.Load<NfcReaderSettings>().Name);
            Assert.Contains("Acs122u", File.ReadAllText(Path.Combine(Storage.WorkDir, "ReserveCopies", "NfcReaderSettings")));

            Sql("Settings.sqlite", "DELETE FROM Settings WHERE `Key` = 'NfcReaderSettings'");
            Assert.True(Storage.SettingsData.Load<NfcReaderSettings>().UseNfcReader);
        }

        [Fact]
        public void PaymentStoredReadsBackWithItsStatus()
        {
            var payment = new Entities.Payment { Id = 501, Cheque = "ST-501", ItemId = 7, Status = PaymentStatus.TransactionCreate };
            Storage.PaymentsData.Store(payment);
            payment.Status = PaymentStatus.ActionOk;
            Storage.PaymentsData.Store(payment);

            var read = Storage.PaymentsData.LoadByCheque("ST-501");
            Assert.Equal(PaymentStatus.ActionOk, read.Status);
            Assert.Equal(7, read.ItemId);
        }

        [Fact]
        public void DepositionTaskQueuedIsTakenBackAndRuns()
        {
            var task = DepositionTask.CreateObject<StorageTaskTarget>(new StorageTaskTarget(), "Send", new object[] { "queued" }, TaskType.Other, "storage-test");
            Storage.TaskData.Store(task);

            var taken = Storage.TaskData.Load().Single(x => x.Id == task.Id);
            Assert.Equal("storage-test", taken.Identificator);
            Assert.True(taken.Invoke());
            Storage.TaskData.Remove(task.Id);
            Assert.DoesNotContain(Storage.TaskData.Load(), x => x.Id == task.Id);
        }

        [Fact]
        public void EventsStoredAreLoadedAndRemoved()
        {
            var date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            Storage.EventsData.Store(new Event { ID = 9001, Type = EventType.ImportantInfo, Date = date, Value = "first" });
            Storage.EventsData.Store(new Event { ID = 9002, Type = EventType.ImportantInfo, Date = date, Value = "second" });
            Assert.Equal(new[] { "first", "second" }, Storage.EventsData.Load().Where(x => x.ID > 9000).Select(x => x.Value).ToArray());

            Storage.EventsData.Remove(9001);
            Assert.Equal(9002UL, Storage.EventsData.Load().Single(x => x.ID > 9000).ID);
        }

        [Fact]
        public void MissingShowsTableIsRecreatedFromTheTemplate()
        {
            Sql("Advertising.sqlite", "DROP TABLE Shows");
            Storage.ShowAdvertisingData.Clean();

            Assert.True(Storage.ScreenSaverData.Add(new AdvertisingShowsSchedule("2026-01-01 10:00:00", "2026-01-01 11:00:00", 5)));
            Assert.Equal(1, Storage.ShowAdvertisingData.CountAllShows());
        }

        [Fact]
        public void RepeatedSlideImageReplacesTheAdvertisingDatabaseWithTheTemplate()
        {
            Storage.ScreenSaverData.Add(new AdvertisingShowsSchedule("2026-01-02 10:00:00", "2026-01-02 11:00:00", 6));
            Storage.ShowAdvertisingData.UpdateAllSlides(new[] { new ScreenSaverSlide(1, 1, "a.png"), new ScreenSaverSlide(2, 2, "a.png") });

            Assert.Equal(0, Storage.ShowAdvertisingData.CountAllShows());
        }

        [Fact]
        public void OldLogArchivedToLzmaReadsBackForUpload()
        {
            var log = Path.Combine(ScratchWorkFolder.Root, "Data", "20260101.log");
            var text = System.Text.Encoding.GetEncoding(1251).GetBytes(string.Concat(Enumerable.Repeat("[10:00:00][Info] Платіж прийнято\n", 200)));
            File.WriteAllBytes(log, text);

            Terminal.Providers.Helper.CompressToLzma(log, log + ".lzma");

            Assert.True(new FileInfo(log + ".lzma").Length < text.Length);
            Assert.Equal(text, Terminal.Providers.Helper.DecompressFromTarLzma(File.ReadAllBytes(log + ".lzma")));
        }

        [Fact]
        public void CommandAnswerStateNeverMovesBackwards()
        {
            Storage.CommandsAnswer.Store(new CommandAnswer { CommandId = 77, State = CommandState.Processed });
            Storage.CommandsAnswer.Store(new CommandAnswer { CommandId = 77, State = CommandState.Success });
            Storage.CommandsAnswer.Store(new CommandAnswer { CommandId = 77, State = CommandState.Accepted });

            Assert.Equal(CommandState.Success, Storage.CommandsAnswer.Load().Single(x => x.CommandId == 77).State);
        }
    }
}
