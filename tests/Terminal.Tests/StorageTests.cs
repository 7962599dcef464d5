using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Terminal.Entities;
using Terminal.Providers.Storage;
using Xunit;

namespace Terminal.Tests
{
    /// <summary>
    /// The work folder the programs run in: the test output folder is the Program folder (TotalStorage.WorkDir
    /// and the current folder, as for the Mono programs) and Root is its parent. Its Data (and ReserveCopies) are
    /// made fresh before any test runs; TotalStorage builds the databases there at its first use from 012's schema
    /// and seed (copied beside the program by 012's Storage.targets), as the programs do. Call
    /// ScratchWorkFolder.Init() before the first use of TotalStorage or ApplicationConfig.
    /// </summary>
    public static class ScratchWorkFolder
    {
        /// <summary>
        /// The folder holding the TotalStorage assembly, i.e. the test output folder, which acts as
        /// the Program folder.
        /// </summary>
        static readonly string Program = Path.GetDirectoryName(typeof(TotalStorage).Assembly.Location);

        public static string Root { get; } = Path.GetDirectoryName(Program);

        /// <summary>
        /// Runs once when the test assembly is loaded, before any test or any use of TotalStorage,
        /// so the databases are always built fresh for a run.
        /// </summary>
        [ModuleInitializer]
        internal static void Fresh()
        {
            foreach (var dir in new[] { Path.Combine(Root, "Data"), Path.Combine(Program, "ReserveCopies") })
                if (Directory.Exists(dir))
                    Directory.Delete(dir, true);
            // ApplicationConfig reads the version from <work folder>/TerminalUI.exe, the kiosk's name in the work folder
            File.Copy(Path.Combine(Program, "TerminalUI.dll"), Path.Combine(Program, "TerminalUI.exe"), true);
        }

        public static string Init()
        {
            // Registered here too, so any code run after Init can use Windows-1251.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            // Relative paths in the kiosk code resolve against the Program folder.
            Environment.CurrentDirectory = Program;
            // Forces TotalStorage's static constructor to run now; the runtime runs it at most
            // once, so further calls are cheap.
            RuntimeHelpers.RunClassConstructor(typeof(TotalStorage).TypeHandle);
            // Root is returned for callers that build paths under Data, as ScratchDb does.
            return Root;
        }

        // The stand-in server on its four ports from a random one below the ephemeral range (32768 up, where the kiosk's
        // own connections take their ports), tried again where another run or test holds one. Without a data file it
        // takes a fresh copy of the shipped one: its records (read back at start) begin empty.
        public static ProcessingServer.Server StartServer(string dataFile = null)
        {
            // The copy is placed in a new temporary folder and dataFile is assigned inside the
            // call, so the shipped file is never written.
            if (dataFile == null)
                File.Copy(Path.Combine(AppContext.BaseDirectory, "data.json"), dataFile = Path.Combine(Directory.CreateTempSubdirectory("stand-in").FullName, "data.json"));
            // Up to six tries on random ports 10000–32699; the last three ports stay below 32768;
            // the sixth failure is not caught and propagates.
            for (int attempt = 0; ; attempt++)
                try { return ProcessingServer.Server.Start(new Random().Next(10000, 32700), dataFile); }
                catch (Exception) when (attempt < 5) { }
        }
    }

    /// <summary>
    /// A target type for the deposition-task test.
    /// </summary>
    [Serializable]
    public class StorageTaskTarget
    {
        /// <summary>
        /// Returns true only for "queued", so a true result from Invoke shows the stored argument
        /// came back unchanged.
        /// </summary>
        public bool Send(string text) => text == "queued";
    }

    public class StorageTests
    {
        static TotalStorage Storage
        {
            // Init on every access, so whichever test runs first still gets a prepared work
            // folder.
            get { ScratchWorkFolder.Init(); return TotalStorage.Instance; }
        }

        static void Sql(string db, string sql)
        {
            // Runs sqlite3 directly on a database in Root/Data, outside TotalStorage; ArgumentList
            // passes the path and SQL as separate arguments without quoting. The exit code is not
            // checked.
            var start = new System.Diagnostics.ProcessStartInfo("sqlite3") { ArgumentList = { Path.Combine(ScratchWorkFolder.Root, "Data", db), sql } };
            System.Diagnostics.Process.Start(start).WaitForExit();
        }

        [Fact]
        public void SettingStoredLoadsBackAndIsRestoredFromItsReserveCopy()
        {
            // The seeded POS settings use VirtualPos.
            Assert.Equal("VirtualPos", Storage.SettingsData.Load<PosSettings>().Protocol);

            Storage.SettingsData.Store(new NfcReaderSettings { UseNfcReader = true, Name = "Acs122u" });
            Assert.Equal("Acs122u", Storage.SettingsData.Load<NfcReaderSettings>().Name);
            // Store also writes a reserve copy file named after the settings type.
            Assert.Contains("Acs122u", File.ReadAllText(Path.Combine(Storage.WorkDir, "ReserveCopies", "NfcReaderSettings")));

            // The row is deleted behind TotalStorage's back, so the Load below can only get its
            // answer from the reserve copy.
            Sql("Settings.sqlite", "DELETE FROM Settings WHERE `Key` = 'NfcReaderSettings'");
            Assert.True(Storage.SettingsData.Load<NfcReaderSettings>().UseNfcReader);
        }

        [Fact]
        public void PaymentStoredReadsBackWithItsStatus()
        {
            var payment = new Entities.Payment { Id = 501, Cheque = "ST-501", ItemId = 7, Status = PaymentStatus.TransactionCreate };
            Storage.PaymentsData.Store(payment);
            payment.Status = PaymentStatus.ActionOk;
            // Storing the same Id again updates the row instead of adding one, so LoadByCheque
            // sees the last status.
            Storage.PaymentsData.Store(payment);

            var read = Storage.PaymentsData.LoadByCheque("ST-501");
            Assert.Equal(PaymentStatus.ActionOk, read.Status);
            Assert.Equal(7, read.ItemId);
        }

        [Fact]
        public void LastCashInPaymentOfTheCurrentMinuteIsOfferedForCancel()
        {
            // Created now and tied to the current encashment, which makes it the candidate
            // GetCancelForLast returns.
            var payment = new Entities.Payment { Id = 502, Cheque = "ST-502", ItemId = 1080, Status = PaymentStatus.TransactionAvailable, Created = DateTime.Now, IncassationUid = Storage.MoneyEncashmentData.GetLast().Uid };
            Storage.PaymentsData.Store(payment);

            Assert.Equal("ST-502", Storage.PaymentsData.GetCancelForLast().Cheque);
        }

        static SQLiteDbProvider ScratchDb(string name, string table)
        {
            // Each scratch database is its own file in Root/Data, apart from the kiosk's
            // databases.
            var db = new SQLiteDbProvider("Uri=file:" + Path.Combine(ScratchWorkFolder.Init(), "Data", name + ".sqlite"));
            // The table definition is appended to "CREATE TABLE", e.g. "CREATE TABLE T (A TEXT
            // UNIQUE)".
            db.UpdateDB(new[] { $"CREATE TABLE {table}" });
            return db;
        }

        [Fact]
        public void MoreThan255StatementsOrParametersDoNotHang()
        {
            var db = ScratchDb("many", "T (A TEXT UNIQUE)");
            // 300 parameter names, @p0 to @p299, more than 255 in one call.
            var names = Enumerable.Range(0, 300).Select(i => "@p" + i).ToArray();
            // 300 statements in one call, then a batch of 300 rows that fails on a repeated key and is logged
            Assert.True(Task.Run(() => db.UpdateDB(names.Select(x => $"INSERT INTO T VALUES('{x}')").ToArray())).Wait(60000));
            Assert.Equal(300L, db.ScalarQuery("SELECT Count(*) FROM T"));
            // One statement with 300 placeholders all bound to "same": the UNIQUE column refuses
            // the repeat; the test only requires the call to return within 60 s.
            Assert.True(Task.Run(() => db.UpdateInsertQuery("INSERT INTO T VALUES(" + string.Join("),(", names) + ")", names, names.Select(x => (object)"same").ToArray())).Wait(60000));
        }

        [Fact]
        public void OneWishIsStoredAndAnUnchangedAnswerKeepsIt()
        {
            // The current wishes are saved so they can be put back after the check.
            var before = Storage.WishesData.Load().ToArray();
            Storage.WishesData.UpdateAllWishes(new[] { new Wish { Id = 1, Text = "Гарного дня" } });
            // the server's answer when its wishes did not change
            Storage.WishesData.UpdateAllWishes(new Wish[0]);
            var after = Storage.WishesData.Load().Select(x => x.Text).ToArray();
            // The table is emptied and the saved wishes restored before the assertion, so a
            // failure leaves no changed rows for later tests.
            Sql("Dictionaries.sqlite", "DELETE FROM Wishes");
            Storage.WishesData.UpdateAllWishes(before);

            Assert.Equal(new[] { "Гарного дня" }, after);
        }

        [Fact]
        public void OneTechnicsActionFromTheServerIsStored()
        {
            var before = Storage.TechnicsActionData.Load().ToArray();
            Storage.TechnicsActionData.UpdateAllTechnicalActions(new[] { new TechnicsAction { Id = 1, TechnicianAction = "Заміна паперу" } });
            var after = Storage.TechnicsActionData.Load().Select(x => x.TechnicianAction).ToArray();
            // As with the wishes, the shared table is put back before asserting.
            Sql("Settings.sqlite", "DELETE FROM TechnicsAction");
            Storage.TechnicsActionData.UpdateAllTechnicalActions(before);

            Assert.Equal(new[] { "Заміна паперу" }, after);
        }

        [Fact]
        public void DepositionTaskQueuedIsTakenBackAndRuns()
        {
            // The task records the target object, method name and arguments, with TaskType.Other
            // and the identifier "storage-test".
            var task = DepositionTask.CreateObject<StorageTaskTarget>(new StorageTaskTarget(), "Send", new object[] { "queued" }, TaskType.Other, "storage-test");
            Storage.TaskData.Store(task);

            var taken = Storage.TaskData.Load().Single(x => x.Id == task.Id);
            Assert.Equal("storage-test", taken.Identificator);
            // Invoking the task read back runs Send("queued") on the stored target, which returns
            // true.
            Assert.True(taken.Invoke());
            Storage.TaskData.Remove(task.Id);
            // After Remove the task is no longer loaded.
            Assert.DoesNotContain(Storage.TaskData.Load(), x => x.Id == task.Id);
        }

        [Fact]
        public void EventsStoredAreLoadedAndRemoved()
        {
            var date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            Storage.EventsData.Store(new Event { ID = 9001, Type = EventType.ImportantInfo, Date = date, Value = "first" });
            Storage.EventsData.Store(new Event { ID = 9002, Type = EventType.ImportantInfo, Date = date, Value = "second" });
            // Both events come back in the order they were stored.
            Assert.Equal(new[] { "first", "second" }, Storage.EventsData.Load().Where(x => x.ID is 9001 or 9002).Select(x => x.Value).ToArray());

            Storage.EventsData.Remove(9001);
            // Only 9002 is left; IDs are ulong, hence 9002UL.
            Assert.Equal(9002UL, Storage.EventsData.Load().Single(x => x.ID is 9001 or 9002).ID);
        }

        [Fact]
        public void FirstEventOfASingleRowTypeIsStored()
        {
            Storage.EventsData.Store(new Event { ID = 9003, Type = EventType.ModemState2501, Date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), Value = "online" });

            // Single requires exactly one ModemState2501 row after the store.
            Assert.Equal(9003UL, Storage.EventsData.Load().Single(x => x.Type == EventType.ModemState2501).ID);
        }

        [Fact]
        public void PaymentPurposesKeepTheirOldRowsWhenABatchOfTheNewOnesFails()
        {
            // The old list: one purpose with ItemId 1.
            Storage.PaymentPurposeData.UpdateAllPurposes(new[] { new PaymentPurpose(1, "назначение", "призначення") });
            // 491 purposes: the second batch repeats an ItemId of the first
            Storage.PaymentPurposeData.UpdateAllPurposes(Enumerable.Range(0, 491).Select(i => new PaymentPurpose(i % 490, "ru", "ua")).ToArray());

            // The failed update leaves the previous single purpose in place.
            Assert.Equal(new[] { "призначення" }, Storage.PaymentPurposeData.Load().Select(x => x.Ua).ToArray());
        }

        [Fact]
        public void MissingShowsTableIsRecreatedFromTheTemplate()
        {
            // The table is dropped outside TotalStorage; the steps below must still work and count
            // one show.
            Sql("Advertising.sqlite", "DROP TABLE Shows");
            Storage.ShowAdvertisingData.Clean();

            Assert.True(Storage.ScreenSaverData.Add(new AdvertisingShowsSchedule("2026-01-01 10:00:00", "2026-01-01 11:00:00", 5)));
            Assert.Equal(1, Storage.ShowAdvertisingData.CountAllShows());
        }

        [Fact]
        public void RepeatedSlideImageReplacesTheAdvertisingDatabaseWithTheTemplate()
        {
            Storage.ScreenSaverData.Add(new AdvertisingShowsSchedule("2026-01-02 10:00:00", "2026-01-02 11:00:00", 6));
            // Both slides use the same image "a.png"; afterwards the show stored just before is
            // gone, as the template database has none.
            Storage.ShowAdvertisingData.UpdateAllSlides(new[] { new ScreenSaverSlide(1, 1, "a.png"), new ScreenSaverSlide(2, 2, "a.png") });

            Assert.Equal(0, Storage.ShowAdvertisingData.CountAllShows());
        }

        [Fact]
        public void OldLogArchivedToLzmaReadsBackForUpload()
        {
            var log = Path.Combine(ScratchWorkFolder.Root, "Data", "20260101.log");
            // 200 identical lines encoded in Windows-1251, repetitive enough that compression must
            // make the file smaller.
            var text = System.Text.Encoding.GetEncoding(1251).GetBytes(string.Concat(Enumerable.Repeat("[10:00:00][Info] Платіж прийнято\n", 200)));
            File.WriteAllBytes(log, text);

            Terminal.Providers.Helper.CompressToLzma(log, log + ".lzma");

            Assert.True(new FileInfo(log + ".lzma").Length < text.Length);
            // Decompressing returns exactly the original bytes.
            Assert.Equal(text, Terminal.Providers.Helper.DecompressFromTarLzma(File.ReadAllBytes(log + ".lzma")));
        }

        [Fact]
        public void CommandAnswerStateNeverMovesBackwards()
        {
            // The states are stored as Processed, Success, Accepted.
            Storage.CommandsAnswer.Store(new CommandAnswer { CommandId = 77, State = CommandState.Processed });
            Storage.CommandsAnswer.Store(new CommandAnswer { CommandId = 77, State = CommandState.Success });
            Storage.CommandsAnswer.Store(new CommandAnswer { CommandId = 77, State = CommandState.Accepted });

            // Success, stored second, is still there: the later Accepted did not replace it.
            Assert.Equal(CommandState.Success, Storage.CommandsAnswer.Load().Single(x => x.CommandId == 77).State);
        }
    }
}
