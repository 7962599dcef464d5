using System;
using System.IO;
using System.Linq;
using System.Threading;
using Terminal.Engine;
using Terminal.Entities;
using Terminal.Logic.LifeCycle;
using Terminal.Logic.Payments;
using Terminal.Mediator;
using Terminal.Providers.Processing;
using Terminal.Providers.Processing.Galmevo;
using Terminal.Providers.Storage;
using Terminal.Service.Settings;
using Xunit;

namespace Terminal.Tests
{
    // 004/008 jobs as the kiosk runs them, against the stand-in processing server on a free port.
    [Collection(nameof(LogicTests))]
    public class LogicJobTests : IDisposable
    {
        readonly ProcessingServer.Server _server;

        public LogicJobTests()
        {
            ScratchWorkFolder.Init();
            string bin = AppContext.BaseDirectory;
            // The server's data with the point's balance below its minimum, so the dealer-balance check blocks payments.
            string data = Path.Combine(Directory.CreateTempSubdirectory("logic-jobs").FullName, "data.json");
            File.WriteAllText(data, File.ReadAllText(Path.Combine(bin, "data.json")).Replace("\"Balance\": 10000", "\"Balance\": -1"));
            _server = ScratchWorkFolder.StartServer(data);
            ApplicationConfig.Instance.Init();
            PointAt(_server.Port);
            // The dictionary as the kiosk's loader takes it from the server.
            ApplicationConfig.Instance.Dictionaries.Dictionary = new BillingProtocol().LoadDictionary();
        }

        public void Dispose()
        {
            PaymentLogicBasket.ResetBasket(); // as the kiosk does after a basket
            ApplicationConfig.Instance.Init();
            _server.Dispose();
        }

        void PointAt(int port)
        {
            foreach (var a in _server.Addresses())
                ApplicationConfig.Instance.IP[a.Key] = new IP_address { Domain = a.Value.Domain.Replace(":" + _server.Port, ":" + port), Port = port };
        }

        // The kiosk's steps for one payment: check the account, take the commission rules it brought, insert a note.
        static PaymentLogic Checked(decimal note)
        {
            var logic = new PaymentLogic();
            var answer = logic.CheckDetails(new Entities.Payment { ItemId = 1, Created = DateTime.Now, AdditionalIdents = { "0501234567" } });
            Assert.Equal(CheckIdentAgregateAnswerType.RegissterSuccess, answer.Answer);
            var payment = logic.GetCurrentPayment();
            CommissionsLogic.Instance.SetActualCommissions(PaymentLogic.GetPaymentType(), payment.Commissions, null, false, payment.ItemId);
            if (note > 0) logic.AddMoneyCash(note, MoneyType.Cash);
            return logic;
        }

        // A private step of a life-cycle class, run as its timer or queue runs it.
        static object Run<T>(T target, string method, params object[] args) =>
            typeof(T).GetMethod(method, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(target, args);

        bool ServerGot(string kind, string field, string value) => _server.Records.Any(r => (string)r["Kind"] == kind && r["Body"][field]?.ToString() == value);
        bool ServerPaid(string cheque) => ServerGot("Pay", "ChequeId", cheque);
        static void WaitFor(Func<bool> done) { for (int i = 0; i < 100 && !done(); i++) Thread.Sleep(200); }

        [Fact]
        public void CheckedPaymentGetsItsCommissionAndIsPaid()
        {
            var logic = Checked(100);
            var payment = logic.GetCurrentPayment();
            // The server's rule for item 1: 1.5%, at least 1.
            Assert.Equal((1.5m, 98.5m), (payment.CommissionAmount, payment.AmountToCredited));

            Assert.Equal(PaymentAgregateAnswerType.Success, logic.Pay().Answer);
            Assert.True(ServerPaid(payment.Cheque));
            Assert.Equal(PaymentStatus.ActionOk, TotalStorage.Instance.PaymentsData.LoadByCheque(payment.Cheque).Status);
        }

        [Fact]
        public void PaymentTheServerCannotTakeIsDepositedAndSentLater()
        {
            var logic = Checked(50);
            var cheque = logic.GetCurrentPayment().Cheque;
            PointAt(1); // nothing listens there
            var answer = logic.Pay().Answer;
            PointAt(_server.Port);
            Assert.Equal(PaymentStatus.GalmeVoStarted, TotalStorage.Instance.PaymentsData.LoadByCheque(cheque).Status);

            // As the kiosk does with a payment not credited.
            Assert.Equal(PaymentAgregateAnswerType.NoCredited, answer);
            ExecuteDepositedPayments.Instance.Enqueue(logic.GetCurrentPayment());
            WaitFor(() => ServerPaid(cheque));
            Assert.True(ServerPaid(cheque));
        }

        [Fact]
        public void DepositedPaymentWithoutAnswerStaysToBeSentAgain()
        {
            var logic = Checked(50);
            var payment = logic.GetCurrentPayment();
            PointAt(1);
            logic.Pay();
            Assert.Equal(QueueItemState.Repeat, Run(ExecuteDepositedPayments.Instance, "DoWork", payment));
            Assert.Equal(PaymentStatus.GalmeVoStarted, TotalStorage.Instance.PaymentsData.LoadByCheque(payment.Cheque).Status);

            PointAt(_server.Port);
            Assert.Equal(QueueItemState.Processed, Run(ExecuteDepositedPayments.Instance, "DoWork", payment));
            Assert.True(ServerPaid(payment.Cheque));
        }

        [Fact]
        public void DepositedPaymentIsTakenByTheServerStartedAgain()
        {
            var logic = Checked(50);
            var payment = logic.GetCurrentPayment();
            _server.Dispose(); // the server goes down after the check and comes back on the same data file
            Assert.Equal(PaymentAgregateAnswerType.NoCredited, logic.Pay().Answer);
            using var again = ScratchWorkFolder.StartServer(Path.Combine(_server.Dir, "data.json"));
            PointAt(again.Port);
            Run(ExecuteDepositedPayments.Instance, "DoWork", payment);
            Assert.Contains(again.Records, r => (string)r["Kind"] == "Pay" && r["Body"]["ChequeId"]?.ToString() == payment.Cheque);
        }

        [Fact]
        public void DepositedPaymentTheServerConfirmsIsNotSentAgain()
        {
            var payment = Checked(50).GetCurrentPayment();
            // A processing centre that answers the payment Confirmed, on a free port.
            var free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            free.Start();
            int port = ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            using var confirming = new System.Net.HttpListener();
            confirming.Prefixes.Add($"http://127.0.0.1:{port}/");
            confirming.Start();
            var body = System.Text.Encoding.UTF8.GetBytes($"{{\"Result\": {(int)PaymentStatus.ActionOk}, \"Status\": {(int)PaymentStatus.Confirmed}}}");
            System.Threading.Tasks.Task.Run(() =>
            {
                // Every request, as the queues of earlier tests may send theirs here too.
                while (confirming.IsListening)
                {
                    var context = confirming.GetContext();
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
            PointAt(port);

            Assert.Equal(QueueItemState.Processed, Run(ExecuteDepositedPayments.Instance, "DoWork", payment));
            Assert.Equal(PaymentStatus.Confirmed, TotalStorage.Instance.PaymentsData.LoadByCheque(payment.Cheque).Status);
        }

        // A bank terminal whose operation status reports a debit of 50.
        public class DebitedPos : System.Reflection.DispatchProxy
        {
            protected override object Invoke(System.Reflection.MethodInfo method, object[] args)
            {
                if (method.Name == "GetOperationStatus") ((System.Collections.Generic.List<string>)args[0]).Add("amount^5000");
                return method.Name == "get_Address" ? "pos" : (object)true;
            }
        }

        [Fact]
        public void PosDebitForAPaymentWhoseItemLeftTheDictionaryIsPaid()
        {
            var cheque = Checked(0).GetCurrentPayment().Cheque;
            ApplicationConfig.Instance.Dictionaries.Dictionary.Items = ApplicationConfig.Instance.Dictionaries.Dictionary.Items.Where(i => i.Id != 1).ToArray();
            var terminal = typeof(Equipment).GetProperty(nameof(Equipment.PosTerminal));
            var before = Equipment.Instance.PosTerminal;
            terminal.SetValue(Equipment.Instance, System.Reflection.DispatchProxy.Create<Providers.Hardware.PosTerminal.IPos, DebitedPos>());
            try
            {
                var common = (Common)Activator.CreateInstance(typeof(Common), true);
                Assert.Equal("success|Платеж отправлен", Run(common, "GetOperationStatusCommand_OnExecuted", "1", cheque, true));
                Assert.True(ServerPaid(cheque));
            }
            finally
            {
                terminal.SetValue(Equipment.Instance, before);
            }
        }

        [Fact]
        public void PersonalCabinetListIsLoadedAndItsPaymentPaidInTheSession()
        {
            // A checked account the user saved is listed in the session PreAuth opens for the phone.
            string saved = Checked(0).GetCurrentPayment().Cheque;
            Assert.True(new BillingProtocol().AddPayment(saved, 380501234567));
            var session = PersonalPaymentLogic.GetPreAuthResult(380501234567).Session;
            PersonalPaymentLogic.Session = session;
            PersonalPaymentLogic.Ident = 380501234567;
            var package = PersonalPaymentLogic.GetPayments(session, (string)_server.Records.Last(r => (string)r["Kind"] == "PreAuth" && r["Body"]["Session"]?.ToString() == session.ToString())["Body"]["ConfirmationCode"]);
            Assert.Equal((PaymentStatus.Success, session), (package.Result, package.Session));
            Assert.Equal((saved, "0501234567"), (package.PersonalPayment.Single().Id.ToString(), package.PersonalPayment.Single().Requisites.Single()));
            PersonalPaymentLogic.OpenSession(package);
            try
            {
                var logic = Checked(20);
                logic.Pay();
                var cheque = logic.GetCurrentPayment().Cheque;
                Assert.Contains(_server.Records, r => (string)r["Kind"] == "Pay" && r["Body"]["ChequeId"]?.ToString() == cheque && (int)r["Body"]["PaymentType"] == (int)PaymentType.CloseSessionPay);
            }
            finally
            {
                PersonalPaymentLogic.CloseSession();
            }
        }

        [Fact]
        public void WishesLoadedAtStartAreTakenByTheCheque()
        {
            // As StartUp does with printing of wishes on: the server's set is stored, more than six count as full.
            ApplicationConfig.Instance.OtherSettings.PrintWishes = true;
            Assert.True(Loader.Instance.LoadWishes());
            // Common reads the stored wishes when the kiosk first uses it; the cheque takes the next one.
            var common = (Common)Activator.CreateInstance(typeof(Common), true);
            Assert.Equal(Environment.NewLine + "Гарного вам дня!", common.GetWish());
        }

        [Fact]
        public void PosEncashmentIsSentAndOnFailureDepositedAndSentLater()
        {
            const byte mcc = 5;
            // A card payment adds its amount to the merchant's POS encashment, in hundredths.
            var logic = new PaymentLogic(Checked(0).GetCurrentPayment());
            logic.AddMoney(25.5m, mcc, true);
            var sent = logic.CurrentPosEncashment(mcc);
            Assert.Equal(2550u, sent.Amount);
            // As the day closing does it: the encashment goes to the server, or to the queue when it does not.
            Assert.Equal(PaymentStatus.Executed, PaymentLogic.SendPosEncashment(mcc, sent.Amount, "0"));
            Assert.True(ServerGot("PosEncashment", "PosEncashmentGuid", sent.Id.ToString()));

            var failed = logic.CurrentPosEncashment(mcc);
            Assert.NotEqual(sent.Id, failed.Id);
            PointAt(1);
            Assert.NotEqual(PaymentStatus.Executed, PaymentLogic.SendPosEncashment(mcc, 0, "0"));
            PointAt(_server.Port);
            ExecuteDepositedPosEncashment.Instance.Enqueue(failed);
            WaitFor(() => ServerGot("PosEncashment", "PosEncashmentGuid", failed.Id.ToString()));
            Assert.True(ServerGot("PosEncashment", "PosEncashmentGuid", failed.Id.ToString()));
        }

        [Fact]
        public void HourlyTickSendsTheAdvertisingShowsAndClearsThem()
        {
            var shows = TotalStorage.Instance.ShowAdvertisingData;
            TotalStorage.Instance.ScreenSaverData.Add(new AdvertisingShowsSchedule("2026-01-03 10:00:00", "2026-01-03 10:00:30", 41));
            // The minute counter at 5 past the hour, as the kiosk's 60 s timer reaches it.
            typeof(CronTab).GetField("_minute", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(CronTab.Instance, 4);
            Run(CronTab.Instance, "Timer_Elapsed", null, null);

            Assert.Contains(_server.Records, r => (string)r["Kind"] == "ScreensaversLog" && r["Body"]["ScreensaversLog"].AsArray().Any(e => (uint)e["Id"] == 41));
            Assert.Equal(0, shows.CountAllShows());
        }

        [Fact]
        public void EncashmentIsSentAndOnFailureDepositedAndSentLater()
        {
            var logic = new PaymentLogic();
            var sent = logic.CurrentMoneyEncashment;
            Assert.Equal(PaymentStatus.ActionOk, logic.SendMoneyIncassation(new User { CashierId = 7 }));
            Assert.True(ServerGot("Encashment", "EncashmentGuid", sent.Uid.ToString()));

            var failed = logic.CurrentMoneyEncashment;
            PointAt(1);
            Assert.NotEqual(PaymentStatus.ActionOk, logic.SendMoneyIncassation(new User { CashierId = 7 }));
            PointAt(_server.Port);
            // As the administrator screen does with an encashment the server did not take.
            ExecuteDepositionIncassation.Instance.Enqueue(failed);
            WaitFor(() => ServerGot("Encashment", "EncashmentGuid", failed.Uid.ToString()));
            Assert.True(ServerGot("Encashment", "EncashmentGuid", failed.Uid.ToString()));
        }

        [Fact]
        public void DealerBalanceBelowItsMinimumBlocksPayments()
        {
            bool blocked = false;
            VerifyBalance.BlockPayments += () => blocked = true;
            VerifyBalance.BeginVerify();
            Assert.True(blocked);
        }

        // The kiosk's basket: each payment checked, then the notes inserted.
        static PaymentsInBasket Basket(decimal note, params decimal[] sums)
        {
            PaymentLogicBasket.OpenBasket();
            PaymentLogicBasket.GetBasket().Payments = sums.Select(sum =>
            {
                Assert.Equal(CheckIdentAgregateAnswerType.RegissterSuccess, PaymentLogicBasket.Check(
                    new Entities.Payment { ItemId = 1, Created = DateTime.Now, AdditionalIdents = { "0501234567" } }, null).Answer);
                var payment = PaymentLogicBasket.LastPayment;
                payment.DesiredAmount = sum;
                return (IPayment)payment;
            }).ToArray();
            PaymentLogicBasket.AddMoneyCash(note, MoneyType.Cash, out _);
            return PaymentLogicBasket.GetBasket();
        }

        [Fact]
        public void DealerBalanceBackAboveItsMinimumLiftsTheBlock()
        {
            using var funded = ScratchWorkFolder.StartServer();
            PointAt(funded.Port);
            VerifyBalance.FinanceBlocked = true;
            InterfaceSettings.CurentPage = InterfacePage.BlackOut;
            VerifyBalance.BeginVerify();
            // The kiosk leaves the blackout page for the main menu.
            Assert.Equal((false, InterfacePage.MainMenu), (VerifyBalance.FinanceBlocked, InterfaceSettings.InitializingPage));
        }

        [Fact]
        public void BasketWithoutConnectionIsPendingAndSentLater()
        {
            var basket = Basket(50, 40);
            PointAt(1);
            Assert.Equal(PaymentAgregateAnswerType.NoCredited, PaymentLogicBasket.Pay().Answer);
            PointAt(_server.Port);
            Assert.Contains(TotalStorage.Instance.PaymentsGroupData.Load(), b => b.PackageId == basket.PackageId && b.Status == PaymentStatus.Processing);

            ExecuteDepositedPaymentsBasket.Instance.Enqueue(basket); // as the kiosk does with a basket not credited
            var cheque = ((PaymentReduced)basket.Payments[0]).ChequeId;
            WaitFor(() => ServerPaid(cheque));
            Assert.True(ServerPaid(cheque));
        }

        [Fact]
        public void BasketOfTwoCheckedPaymentsIsPaidWithTheMoneyDistributed()
        {
            Basket(100, 30, 20);

            Assert.Equal(PaymentAgregateAnswerType.Success, PaymentLogicBasket.Pay().Answer);
            // The first payment gets its 30 and the fee (at least 1); the last one takes the rest of the 100.
            var paid = _server.Records.Where(r => (string)r["Kind"] == "Pay").TakeLast(2).Select(r => ((decimal)r["Body"]["PayAmount"], (decimal)r["Body"]["CommissionAmount"]));
            Assert.Equal(new[] { (30m, 1m), (67.96m, 1.04m) }, paid);
        }

        [Fact]
        public void FailingBillTaskIsDroppedOnItsTenthTryAndADepositIsKept()
        {
            var tasks = TotalStorage.Instance.TaskData;
            var queue = ExecuteDepositionTask.Instance; // its start-up load of stored tasks is done before these are stored
            Thread.Sleep(500);
            int Count(TaskType type) => tasks.CountByType(type);
            int bills = Count(TaskType.CheckBill), deposits = Count(TaskType.DepositToProvider);
            DepositionTask Queued(TaskType type)
            {
                // StorageTaskTarget.Send fails for any text but "queued"; the task has failed nine times before.
                var task = DepositionTask.CreateObject<StorageTaskTarget>(new StorageTaskTarget(), "Send", new object[] { "fails " + type }, type);
                queue.Enqueue(task);
                for (int i = 0; i < 9; i++) tasks.UpdateTries(task.Id); // within the queue's 2 s pause before a try
                return task;
            }
            Queued(TaskType.CheckBill);
            var deposit = Queued(TaskType.DepositToProvider);
            WaitFor(() => Count(TaskType.CheckBill) == bills);
            Assert.Equal((bills, deposits + 1), (Count(TaskType.CheckBill), Count(TaskType.DepositToProvider)));

            deposit._params[0] = "queued"; // the next try succeeds and the task leaves the queue
            WaitFor(() => Count(TaskType.DepositToProvider) == deposits);
            Assert.Equal(deposits, Count(TaskType.DepositToProvider));
        }
    }
}
