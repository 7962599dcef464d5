/*
 * Runs the kiosk's bill validator, coin acceptor and modem drivers against emulated devices, plus
 * checks of frame building, CRC and cassette status that open no port. OnTtyS0 runs each
 * port-bound job on a fresh thread that first remounts its own view of /dev/ttyS0 and
 * /sys/class/tty, then joins that thread and rethrows whatever the job threw, so xunit sees
 * failures raised there. Tests that subscribe to static events of Equipment, BillValidatorConfig
 * or MicroCoinConfig remove their handlers in finally blocks, since those subscriptions outlive
 * the test and would otherwise feed later tests' collections.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Threading;
using Stubs.Devices;
using Terminal.Providers.Hardware.BillValidator;
using Terminal.Providers.Hardware.BillValidator.VirtualValidator;
using Terminal.Providers.Hardware.BillValidator.CCNet;
using Terminal.Engine;
using MoneyType = Terminal.Entities.MoneyType;
using Terminal.Providers.Hardware.CoinAcceptor;
using Terminal.Providers.Storage;
using Terminal.Service.Settings;
using ValidatorSettings = Terminal.Entities.ValidatorSettings;
using Xunit;

namespace Terminal.Tests
{
    /// <summary>
    /// Drivers against device stand-ins on pseudo-terminals. The drivers accept only ports that
    /// SerialPort.GetPortNames lists, so each job runs on a thread with its own mount namespace in
    /// which the stand-in's pty is bind-mounted over /dev/ttyS0 (nothing changes outside it).
    /// </summary>
    [Collection("serial ports")]
    public class HardwareTests
    {
        /// <summary>
        /// Both calls go straight to libc; SetLastError lets Marshal.GetLastWin32Error read the
        /// errno when either returns nonzero.
        /// </summary>
        [DllImport("libc", SetLastError = true)] private static extern int unshare(int flags);
        [DllImport("libc", SetLastError = true)] private static extern int mount(string source, string target, string type, ulong flags, IntPtr data);

        static HardwareTests()
        {
            // Registers the code-page encodings .NET does not ship by default, once per test
            // process, so an Encoding.GetEncoding lookup for a legacy code page succeeds while
            // these tests run.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        }

        /// <summary>
        /// The namespace calls affect only the calling thread, so the job gets a dedicated thread
        /// and the test thread keeps the real /dev and /sys. A null device skips the bind and only
        /// fakes the port listing.
        /// </summary>
        private static void OnTtyS0(PtyDevice device, Action job)
        {
            // Written on the worker thread and read only after Join, which orders the write before
            // the read.
            Exception error = null;
            var thread = new Thread(() =>
            {
                try
                {
                    // Order matters: the new namespace comes first, then / is made private
                    // recursively so the later mounts do not propagate to the host, then the pty
                    // is bound over /dev/ttyS0, and last an empty tmpfs hides the real entries
                    // under /sys/class/tty. Any nonzero return stops before the job runs, with the
                    // errno in the message.
                    if (unshare(0x20000) != 0 || mount(null, "/", null, 0x4000 | 0x40000, IntPtr.Zero) != 0 ||
                        device != null && mount(device.SlavePath, "/dev/ttyS0", null, 0x1000, IntPtr.Zero) != 0 ||
                        mount("tmpfs", "/sys/class/tty", "tmpfs", 0, IntPtr.Zero) != 0)
                        throw new InvalidOperationException("mount namespace: errno " + Marshal.GetLastWin32Error());
                    // GetPortNames lists ttyS0 only when its device has an id, which kernels with serial-base ports do not give
                    System.IO.Directory.CreateDirectory("/sys/class/tty/ttyS0/device");
                    // The tmpfs starts empty, so this directory is the only tty entry the port
                    // listing can find in this namespace.
                    System.IO.File.WriteAllText("/sys/class/tty/ttyS0/device/id", "PNP0501");
                    job();
                }
                catch (Exception e) { error = e; }
            });
            thread.Start();
            thread.Join();
            // Rethrown on the test thread with the original kept as InnerException, so both its
            // message and stack reach the report.
            if (error != null)
                throw new Exception(error.Message, error);
        }

        // As the kiosk does it: Commons.InitValidator creates the validator its settings name, EnterMoney starts
        // intake through Equipment and is credited through BillValidatorConfig's events
        [Fact]
        public void ConfiguredVirtualValidatorIsStartedAndCreditsANoteThroughBillValidatorConfig() => OnTtyS0(null, () =>
        {
            // A scratch work folder and fresh configuration come first, before the validator
            // settings are stored.
            ScratchWorkFolder.Init();
            ApplicationConfig.Instance.Init();
            TotalStorage.Instance.SettingsData.Store(new ValidatorSettings { Protocol = "VirtualValidator", Port = "/dev/ttyS0" });
            // InitValidator is private, so it is invoked by reflection with one null argument; it
            // must return true and leave a VirtualValidator in Equipment.Validator.
            Assert.True((bool)typeof(Terminal.Payment.UI.Commons).GetMethod("InitValidator", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { null }));
            var validator = Assert.IsType<VirtualValidator>(Equipment.Instance.Validator);
            var started = new TaskCompletionSource<object>();
            var credited = new BlockingCollection<decimal>();
            // values[0] of the Validator message carries the start result, asserted true below.
            ThreadCallBack onStart = (type, values) => { if (type == TypeLoading.Validator) started.TrySetResult(values[0]); };
            Action<decimal, MoneyType> onNote = (amount, type) => credited.Add(amount);
            // The escrow decision: notes up to 100 are accepted, so 20 passes and 200 is refused.
            Func<decimal, MoneyType, bool> escrow = (amount, type) => amount <= 100;
            Equipment.Instance.HandlerMessage += onStart;
            BillValidatorConfig.ReceiveBanknote += onNote;
            BillValidatorConfig.DefinedBanknote += escrow;
            try
            {
                // Intake is not started yet, so the note is refused.
                Assert.False(validator.InsertBill(20));
                Equipment.Instance.StartValidator();
                Assert.True(started.Task.Wait(10000));
                Assert.Equal(true, started.Task.Result);
                Assert.True(validator.InsertBill(20));
                // 200 fails the escrow check; the 500 ms wait below shows it was not credited
                // either.
                Assert.False(validator.InsertBill(200));
                Assert.True(credited.TryTake(out var amount, 5000));
                Assert.Equal(20m, amount);
                Assert.False(credited.TryTake(out _, 500));
            }
            finally
            {
                // The events are static and Equipment is a singleton, so handlers are removed and
                // intake stopped even when an assert fails.
                Equipment.Instance.HandlerMessage -= onStart;
                BillValidatorConfig.ReceiveBanknote -= onNote;
                BillValidatorConfig.DefinedBanknote -= escrow;
                Equipment.Instance.StopValidator();
            }
        });

        [Fact]
        public void CcNetValidatorStacksANote()
        {
            // Created outside the job so its pty exists before OnTtyS0 binds it, and disposed only
            // after the namespace thread has ended.
            using var device = new CcNetValidator();
            var stacked = new BlockingCollection<BillReceivingMessage>();
            OnTtyS0(device, () =>
            {
                using var validator = new CCNet();
                // Note codes select face values by position in this table: code 5 picks index 5,
                // which is 50, as asserted below.
                Assert.Equal(Terminal.Entities.EventType.V_201, validator.Init("/dev/ttyS0", new[] { 1, 2, 5, 10, 20, 50, 100, 200, 500 }, false));
                // Every note with a positive face value is accepted.
                Assert.True(validator.StartReceiveBills(m => stacked.Add(m), (b, r) => b.FaceValue > 0, null));
                device.InsertNote(5);
                Assert.True(stacked.TryTake(out var message, 10000));
                Assert.Equal(BillReceivingMessageType.BillStacked, message.MessageType);
                Assert.Equal(50, ((BillAccept)message).FaceValue);
                // The emulated cassette records the code of each stacked note, here the single
                // code 5.
                Assert.Equal(new byte[] { 5 }, device.Cassette);
                validator.StopReceiveBills();
            });
        }

        // The kiosk starts encashment when the validator reports its cassette out of position (Commons.CasseteStatusChanged)
        // and takes money again once it is back
        [Fact]
        public void CcNetValidatorReportsTheCassetteRemoved()
        {
            using var device = new CcNetValidator();
            var changes = new BlockingCollection<CasseteStatus>();
            OnTtyS0(device, () =>
            {
                using var validator = new CCNet();
                validator.CasseteStatusChangedEvent += (current, previous) => changes.Add(current);
                Assert.Equal(Terminal.Entities.EventType.V_201, validator.Init("/dev/ttyS0", new[] { 1, 2, 5, 10, 20, 50, 100, 200, 500 }, false));
                device.CassetteRemoved = true;
                CasseteStatus status;
                // Other status changes may arrive first, so changes are drained until
                // OutOfPosition, each within 10 s.
                do Assert.True(changes.TryTake(out status, 10000));
                while (status != CasseteStatus.OutOfPosition);
                device.CassetteRemoved = false;
                // Once the cassette is back, the very next change must be InPosition.
                Assert.True(changes.TryTake(out status, 10000));
                Assert.Equal(CasseteStatus.InPosition, status);
            });
        }

        // A SOLVEREX acceptor (frames 02 00 00 LEN data SUM16) that echoes each command and polls as idling
        private class SolverexAcceptor : PtyDevice
        {
            protected override void Received(byte[] data)
            {
                // Reply header: start byte, two zero bytes, a length placeholder, and the command
                // byte echoed from position 4 of the request.
                var reply = new System.Collections.Generic.List<byte> { 2, 0, 0, 0, data[4] };
                if (data[4] == 0xCC)
                    reply.AddRange(new byte[] { 0, 1, 0, 0, 0 });
                // The length counts the whole frame including the two checksum bytes: 5 header
                // bytes give 7, and a 0xCC reply with five extra bytes gives 12.
                reply[3] = (byte)(reply.Count + 2);
                // The negated byte sum masked to 16 bits, appended high byte first, so the bytes
                // plus this value total 0 modulo 65536; a reply summing to 25 gets 0xFFE7.
                int sum = -System.Linq.Enumerable.Sum(reply, b => b) & 0xFFFF;
                reply.Add((byte)(sum >> 8));
                reply.Add((byte)sum);
                Reply(reply.ToArray());
            }
        }

        // The driver's own Init, on the stand-in's pty path (the public Init takes only ports SerialPort.GetPortNames
        // lists); its polling thread is stopped afterwards so it does not reopen a later stand-in's pty
        [Fact]
        public void SolverexValidatorThatConnectsInitialisesAsNormal()
        {
            using var device = new SolverexAcceptor();
            using var validator = new Terminal.Providers.Hardware.BillValidator.SOLVEREX.SOLVEREX2Ve();
            // The port goes straight into the base class field, so Init opens the pty path without
            // the port-name check.
            typeof(BillValidator).GetField("billPort", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(validator, device.SlavePath);
            var result = typeof(BillValidator).GetMethod("Init", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(validator, new object[] { false });
            ((global::SOLVEREX.Acceptor)validator.GetType().GetField("_acceptor", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(validator)).Interrupt();
            Assert.Equal(Terminal.Entities.EventType.V_201, result);
        }

        [Fact]
        public void CassetteStatusIsReportedOnlyWhenItChanges()
        {
            // No port is opened; status changes are driven directly through Status.
            var validator = new CCNet();
            var changes = new BlockingCollection<(CasseteStatus, CasseteStatus)>();
            validator.CasseteStatusChangedEvent += (current, previous) => changes.Add((current, previous));
            validator.Status.ChangeCassetteStatus(CasseteStatus.OutOfPosition);
            validator.Status.ChangeCassetteStatus(CasseteStatus.Full);
            // A repeat of the current status raises nothing.
            validator.Status.ChangeCassetteStatus(CasseteStatus.Full);
            validator.Status.ChangeCassetteStatus(CasseteStatus.InPosition);
            Assert.Equal(CasseteStatus.InPosition, validator.GetCassetteStatus());
            // Three events are expected: one for the first change and one each for Full and
            // InPosition, with none for the repeated Full; the first event's pair is not asserted.
            var seen = new[] { changes.Take(), changes.Take(), changes.Take() };
            Assert.Contains((CasseteStatus.Full, CasseteStatus.OutOfPosition), seen);
            Assert.Contains((CasseteStatus.InPosition, CasseteStatus.Full), seen);
            // A fourth event within half a second would mean a repeated status was reported.
            Assert.False(changes.TryTake(out _, 500));
        }

        [Fact]
        public void CoinIsCreditedThroughMicroCoinConfig()
        {
            // Handlers are attached outside OnTtyS0 and removed in finally, as MicroCoinConfig's
            // events are static.
            using var device = new CcTalkCoinAcceptor();
            var credited = new BlockingCollection<decimal>();
            var errors = new BlockingCollection<byte>();
            Action<decimal, MoneyType> onCoin = (amount, type) => credited.Add(amount);
            Action<byte, string> onError = (code, text) => errors.Add(code);
            MicroCoinConfig.ReceiveCoinEvent += onCoin;
            MicroCoinConfig.ErrorCoinEvent += onError;
            try
            {
                OnTtyS0(device, () =>
                {
                    // An empty port list is passed; the acceptor returned must be initialised.
                    using var coinAcceptor = MicroCoinConfig.FindMicroCoin(new string[0]);
                    Assert.True(coinAcceptor.IsInitialized);
                    Assert.True(MicroCoinConfig.StartCoin());
                    // Coin 7 is credited as 10, asserted below.
                    device.InsertCoin(7);
                    Assert.True(credited.TryTake(out var amount, 5000));
                    Assert.True(MicroCoinConfig.StopCoin());
                    // Coin 4 goes in while intake is stopped; restarting then yields error code 2
                    // and no credit.
                    device.InsertCoin(4);
                    Assert.True(MicroCoinConfig.StartCoin());
                    Assert.True(errors.TryTake(out var error, 5000));
                    MicroCoinConfig.StopCoin();

                    // The captured values are checked only after StopCoin, so a failing assert
                    // cannot leave the acceptor running.
                    Assert.Equal(10m, amount);
                    Assert.Equal(2, error);
                    Assert.Equal(0, credited.Count);
                });
            }
            finally
            {
                MicroCoinConfig.ReceiveCoinEvent -= onCoin;
                MicroCoinConfig.ErrorCoinEvent -= onError;
            }
        }

        // As the configurator's Network tab asks: find the modems, then their balance, both answered through HandlerMessage
        [Fact]
        public void ModemBalanceIsReadByUssdThroughEquipment()
        {
            using var device = new AtModem { Balance = 25.5m };
            var replies = new BlockingCollection<(TypeLoading, object)>();
            // Only the first value of each reply is kept, null when the message carries none.
            ThreadCallBack onReply = (type, values) => replies.Add((type, values?[0]));
            Equipment.Instance.HandlerMessage += onReply;
            try
            {
                OnTtyS0(device, () =>
                {
                    Equipment.Instance.FindModems(false);
                    // Modem discovery gets up to a minute, hence the long wait.
                    Assert.True(replies.TryTake(out var found, 60000));
                    Assert.Equal(TypeLoading.Modem, found.Item1);
                    Equipment.Instance.GetModemBalance();
                    Assert.True(replies.TryTake(out var balance, 30000));
                    // The balance arrives as text with two decimals, so 25.5 reads 25.50.
                    Assert.Equal((TypeLoading.Balance, (object)"25.50"), balance);
                });
            }
            finally
            {
                Equipment.Instance.HandlerMessage -= onReply;
                // Clears the modem list so later tests do not reuse the modem found on this pty.
                Equipment.Instance.Modems = null;
            }
            // Read after the namespace thread ends: the emulated modem logged the USSD request
            // sent for the balance.
            Assert.Contains("+CUSD=1,*101#,15", device.Commands);
        }

        /// <summary>
        /// Discards every request, so no protocol gets an answer.
        /// </summary>
        private class Unanswering : PtyDevice { protected override void Received(byte[] data) { } }

        // The configurator's "Найти" on the validator tab: every protocol is tried on a port where nothing answers
        [Fact]
        public void ValidatorSearchFindsNoneWhereNothingAnswers()
        {
            using var device = new Unanswering();
            var found = new TaskCompletionSource<object>();
            // The search result arrives as values[0] of a Validate message.
            ThreadCallBack onFound = (type, values) => { if (type == TypeLoading.Validate) found.TrySetResult(values[0]); };
            Equipment.Instance.HandlerMessage += onFound;
            try
            {
                OnTtyS0(device, () =>
                {
                    Equipment.Instance.FindValidator(new string[0]);
                    // Trying every protocol on a silent port can take minutes, hence the 180 s
                    // wait.
                    Assert.True(found.Task.Wait(180000));
                });
            }
            finally
            {
                Equipment.Instance.HandlerMessage -= onFound;
            }
            // Read after the handler is removed; null means no validator was found.
            Assert.Null(found.Task.Result);
        }

        // Commons.InitValidator searches the configured protocol on every enabled port and logs "not found"
        [Fact]
        public void ValidatorSearchOfOneProtocolOnSeveralPortsEndsWhenNoneIsThere()
        {
            // Neither port is present; the search runs on a task so a hang shows as a timeout
            // rather than a stuck test.
            var search = Task.Run(() => BillValidator.Find(new[] { "/dev/ttyNone1", "/dev/ttyNone2" }, typeof(CCNet)));
            // Waiting on the handle does not throw, unlike Task.Wait, so the task's exception is
            // inspected below instead.
            Assert.True(((IAsyncResult)search).AsyncWaitHandle.WaitOne(30000));
            // Task.Exception wraps the failure in an AggregateException; its inner exception must
            // be DriveNotFoundException.
            Assert.IsType<System.IO.DriveNotFoundException>(search.Exception?.InnerException);
        }

        [Fact]
        public void CcTalkFrameSumsToZero()
        {
            // The bytes sum to zero modulo 256: 2+0+1+254+255 = 512, and 512 mod 256 is 0.
            Assert.Equal(new byte[] { 2, 0, 1, 254, 255 }, CoinAcceptor.CreateFrame(254));
            // With two data bytes the frame is seven bytes long, and the same rule holds.
            var frame = CoinAcceptor.CreateFrame(231, 0xFF, 0x7F);
            Assert.Equal(0, (frame[0] + frame[1] + frame[2] + frame[3] + frame[4] + frame[5] + frame[6]) % 256);
        }

        [Fact]
        public void CcNetFramesCarryTheirLengthAndCrc()
        {
            // Each frame carries its total length in byte 2, here 6, and ends with a two-byte CRC.
            Assert.Equal(new byte[] { 0x02, 0x03, 0x06, 0x00, 0xC2, 0x82 }, Utils.CreateResponse(ResponseType.ACK));
            Assert.Equal(new byte[] { 0x02, 0x03, 0x06, 0xFF, 0xBA, 0x8D }, Utils.CreateResponse(ResponseType.NAK));
            var idling = new byte[] { 0x02, 0x03, 0x06, 0x14, 0x67, 0xD4 };
            Assert.True(Utils.CheckCRC(idling));
            // Changing one payload byte must break the CRC check.
            idling[3] = 0x15;
            Assert.False(Utils.CheckCRC(idling));
            // A wrong length byte also fails the check.
            Assert.False(Utils.CheckCRC(new byte[] { 0x02, 0x03, 0x07, 0x14, 0x67, 0xD4 }));
        }
    }
}
