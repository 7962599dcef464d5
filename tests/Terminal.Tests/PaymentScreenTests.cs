using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Terminal.Engine;
using Terminal.Entities;
using Terminal.Logic.Payments;
using Terminal.Mediator;
using Terminal.Payment.UI;
using Terminal.Payment.UI.Panels;
using Terminal.Providers;
using Terminal.Providers.Processing;
using Terminal.Providers.Processing.Galmevo;
using Terminal.Service.Settings;
using XNA.Controls;
using Xunit;

namespace Terminal.Tests
{
    // 009 payment screens: the logic each screen calls (CheckContract -> PaymentLogic, Commons, 011 ChequeCreator),
    // against the stand-in processing server on a free port. Shares ApplicationConfig with the logic tests.
    [Collection(nameof(LogicTests))]
    public class PaymentScreenTests : IDisposable
    {
        readonly ProcessingServer.Server _server;

        public PaymentScreenTests()
        {
            ScratchWorkFolder.Init();
            _server = ScratchWorkFolder.StartServer();
            ApplicationConfig.Instance.Init();
            foreach (var a in _server.Addresses())
                ApplicationConfig.Instance.IP[a.Key] = new IP_address { Domain = a.Value.Domain, Port = a.Value.Port };
            ApplicationConfig.Instance.Dictionaries.Dictionary = new BillingProtocol().LoadDictionary();
        }

        public void Dispose()
        {
            ApplicationConfig.Instance.Init();
            _server.Dispose();
        }

        // CheckContract.RunCheckOrdinaryPayment: the check as the screen sends it (no basket, no cheque ids yet)
        static (CheckIdentAgregateAnswer, PaymentLogic) Check(string account)
        {
            var logic = new PaymentLogic();
            var payment = new Entities.Payment { ItemId = 1, Created = DateTime.Now, AdditionalIdents = { account } };
            return (logic.CheckDetails(payment, Commons.GetCurrentChequeIds(), null, false, 0, Commons.FundsType), logic);
        }

        // Job 2: an account the server refuses is no success, so CheckContract opens ErrorVerify (not the money page)
        [Fact]
        public void RefusedAccountLeadsToTheErrorPage()
        {
            var (answer, logic) = Check("0509999999");
            Assert.NotEqual(CheckIdentAgregateAnswerType.VerifiedSuccess, answer.Answer);
            Assert.Equal(PaymentStatus.ErrorCheckIdentifierNotFound, logic.GetCurrentPayment().Status);
        }

        // Job 3: checked account, a note, Pay; the result page (PrintCheque) makes the cheque with ChequeCreator
        [Fact]
        public void PaidPaymentGetsItsCheque()
        {
            var (answer, logic) = Check("0501234567");
            Assert.Equal(CheckIdentAgregateAnswerType.VerifiedSuccess, answer.Answer);
            var payment = logic.GetCurrentPayment();
            CommissionsLogic.Instance.SetActualCommissions(PaymentLogic.GetPaymentType(), payment.Commissions, payment.AcquiringCommissions, false, payment.ItemId);
            logic.AddMoneyCash(50, MoneyType.Cash);
            logic.Pay();
            Assert.Equal(PaymentStatus.ActionOk, logic.GetCurrentPayment().Status);

            ApplicationConfig.Instance.ChequeTemplate = new ChequeTemplates { Templates = new[] { new ChequeTemplate { Language = "UA", Targets = new DataForPrint[0],
                Default = new ChequeDefaultsForTarget[0], Template = new[] { "Квитанція № {ChequeId}", "{ItemName}", "Рахунок: {Account}", "Сума: {PayAmount} грн", "Комісія: {CommissionAmount} грн" } } } };
            string wish = null;
            var cheque = ChequeCreator.Instance.CreateChequeOrdinary(logic.GetCurrentPayment(), ref wish, "UA", out _);
            Assert.Contains("Квитанція № " + payment.Cheque, cheque.Text);
            Assert.Contains("Рахунок: 0501234567", cheque.Text);
            Assert.Contains($"Сума: {49m:0.00} грн", cheque.Text);
        }

        // The result page prints its queued cheques (PrintCheque.TryPrint): a cheque whose print throws stays queued and
        // the run is no success, so Print re-initialises the printer and prints it again
        [Fact]
        public void QueuedChequeWhosePrintThrowsStaysQueued()
        {
            UiTests.StandInFonts();
            var tickets = new Queue<Entities.Cheque>(new[] { new Entities.Cheque { Text = "1" } });
            var printer = Equipment.Instance.Printer;
            Equipment.Instance.Printer = new ThrowingPrinter();
            try
            {
                var status = typeof(PrintCheque).GetMethod("TryPrint", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { tickets });
                Assert.Equal((1, Terminal.Providers.Hardware.Printer.PrinterStatus.PrintError), (tickets.Count, status));
            }
            finally
            {
                Equipment.Instance.Printer = printer;
            }
        }

        class ThrowingPrinter : Terminal.Providers.Hardware.Printer.Printer
        {
            public override PrintMode SupportedPrintModes => PrintMode.Text;
            public override string GetPrinterName() => "";
            public override Terminal.Providers.Hardware.Printer.PrinterStatus GetStatus() => default;
            protected override Terminal.Providers.Hardware.Printer.PrinterStatus InitPrinter(string portName) => default;
            protected override Terminal.Providers.Hardware.Printer.PrinterStatus Print(Entities.Cheque cheque) => throw new IOException("port closed");
        }

        // The calculator of an exact-amount bundle (CalcExactlyAmount.MakeLimitAmount) asks at least the payments' minimums
        // added up, as its maximum and its cash limits are
        [Fact]
        public void BundleCalculatorMinimumIsThePaymentsMinimumsAddedUp()
        {
            UiTests.StandInFonts();
            Func<string, PaymentReduced> part = min => new PaymentReduced { ItemId = 1, DisplayData = new Dictionary<string, string> { ["MinPayAmount"] = min } };
            PaymentProvider.CurrentPayment = new Entities.Payment { PaymentsBundle = new PaymentsBundle { Payments = new[] { part("10"), part("5"), part("20") } } };
            try
            {
                typeof(CalcExactlyAmount).GetMethod("MakeLimitAmount", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
                Assert.Equal(35m, typeof(CalcExactlyAmount).GetField("_minAllowedAmount", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
            }
            finally
            {
                PaymentProvider.CurrentPayment = null;
            }
        }

        // Job 7, bank push: an account that asks the payer's confirmation carries his phone and bank (CheckContract opens
        // BankAuthorization), and the bank's answer NoFed is what BankAuthorization takes as confirmed
        [Fact]
        public void PushConfirmedAccountOpensTheBankPageAndIsConfirmed()
        {
            var (answer, logic) = Check("0507654321");
            var payment = logic.GetCurrentPayment();
            Assert.Equal(CheckIdentAgregateAnswerType.VerifiedSuccess, answer.Answer);
            Assert.True(payment.NeedAuth);
            Assert.Equal("Monobank", payment.PushProvider);
            Assert.False(string.IsNullOrEmpty(payment.UserPhoneNumber));
            Assert.Equal(PaymentStatus.NoFed, new BillingProtocol().GetMonoPushStatus(payment.Cheque).Result);
        }

        // Job 4: ChoicePayPanel's card way, Commons.PayViaPos, through the seeded VirtualPos; the card is shown after a second
        [Fact]
        public void CardPaymentThroughVirtualPosFillsThePaymentsPosData()
        {
            ApplicationConfig.Instance.PosSettings = new PosSettings { UsePosTerminal = true, Protocol = "VirtualPos" };
            Assert.True(Equipment.Instance.InitPosTeminal(out _, "cliche"));
            Task.Delay(1000).ContinueWith(_ => File.WriteAllText("virtualPay", ""));
            var pos = new Dictionary<string, object>();

            Assert.True(Commons.PayViaPos(123.45m, pos, out _, "profile", "log", "17"));
            Assert.Equal(12345, pos["Amount"]);
            Assert.Equal(980, pos["Currency"]);
            Assert.True(pos.ContainsKey("TransactionId") && pos.ContainsKey("Card"));
        }

        // The Diia button (EnterMoney, ErrorVerify): one tap asks the server for one link, the good link its callers show
        [Fact]
        public void DiiaButtonAsksForOneLink()
        {
            // the preloader it shows takes the kiosk's fonts and atlas
            UiTests.StandInFonts();
            var (_, logic) = Check("0501234567");
            var link = Commons.GetDiiaLink(new[] { Convert.ToUInt32(logic.GetCurrentPayment().Cheque) });
            Assert.Equal((PaymentStatus.OperationIsSuccess, 1), (link.Result, _server.Records.Count(r => (string)r["Kind"] == "DiiaLink")));
        }

        // The title's info button opens the terms (PanelTermsOfServices.Show): terms of one page offer no Next, which
        // would step past the last page
        [Fact]
        public void SinglePageTermsOfferNoNextPage()
        {
            UiTests.StandInFonts();
            ApplicationConfig.Instance.Point.AddInfo = null;
            var terms = PanelTermsOfServices.Instance;
            terms.OfferPages = new[] { new OfferPage { Labels = new OfferLabel[0] } };
            terms.Show();
            var next = (ButtonZoomable)typeof(PanelTermsOfServices).GetField("_butNext", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(terms);
            Assert.False(next.Visibled);
        }

        // The title panel (TitlePanel) of a terminal with no processing call-centre number: a closed basket still clears
        // the chosen funds type
        [Fact]
        public void ClosedBasketClearsTheFundsTypeWithoutACallCentreNumber()
        {
            UiTests.StandInFonts();
            ApplicationConfig.Instance.Point.ProcessingCallcenter = null;
            Activator.CreateInstance(typeof(TerminalUI.Panels.TitlePanel), true);
            Commons.FundsType = "cash";
            PaymentLogicBasket.OpenBasket();
            try
            {
                PaymentLogicBasket.CloseBasket();
                Assert.Null(Commons.FundsType);
            }
            finally
            {
                PaymentLogicBasket.ResetBasket();
            }
        }

        // The check screen shows the server's notifications (Commons.CheckNotifications): one for several cheques, while the
        // open basket holds a bundle, is looked up among the basket's payments and taken, not stopped by the bundle
        [Fact]
        public void NotificationForSeveralChequesPassesOverABundleInTheBasket()
        {
            PaymentLogicBasket.OpenBasket();
            try
            {
                PaymentLogicBasket.GetBasket().Payments = new IPayment[] { new PaymentsBundle(), new PaymentReduced { ChequeId = "5" } };
                BillingProtocol.Notifications = new List<Notification> { new Notification { Page = InterfaceSettings.CurentPage, CheckId = "7,8", Message = "-" } };
                Commons.CheckNotifications();
                Assert.Empty(BillingProtocol.Notifications);
            }
            finally
            {
                PaymentLogicBasket.ResetBasket();
            }
        }

        // Administrator's payments list asks GetRemoteCheque for a local cheque: one checked but never paid must come
        // back as the "not found" it reads (IncorrectParameters: "Не вдалось отримати квитанцію"), not as a cheque to format
        [Fact]
        public void UnpaidChequeIsReadAsNotFoundByTheAdminList()
        {
            var (answer, logic) = Check("0501234567");
            Assert.Equal(CheckIdentAgregateAnswerType.VerifiedSuccess, answer.Answer);
            Assert.Equal(ResultCode.IncorrectParameters, new BillingProtocol().GetRemoteCheque("1", logic.GetCurrentPayment().Cheque).Result);
        }

        // Adding a payment to an open basket with the pay-method choice starts the check twice (EnterData.AskPaymentMethodMode).
        // The overlapping check must end with the ThreadAbortException the check screen takes quietly (.NET 10 has no Thread.Abort).
        [Fact]
        public void OverlappingBasketCheckEndsWithTheAbortTheCheckScreenTakes()
        {
            var silent = new TcpListener(IPAddress.Loopback, 0); // a processing address that never answers
            silent.Start();
            try
            {
                ApplicationConfig.Instance.IP[BillingProtocol.BillingKey] = new IP_address { Domain = $"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/" };
                Func<Entities.Payment> payment = () => new Entities.Payment { ItemId = 1, Created = DateTime.Now, AdditionalIdents = { "0501234567" } };

                var first = Task.Run(() => PaymentLogicBasket.Check(payment(), null));
                for (int i = 0; i < 100 && !silent.Pending(); i++) Thread.Sleep(100);
                Assert.Throws<ThreadAbortException>(() => { PaymentLogicBasket.Check(payment(), null); });
                silent.Stop(); // the first check loses its connection and ends
                Assert.Equal(CheckIdentAgregateAnswerType.Cancel, first.Result.Answer);
            }
            finally
            {
                silent.Stop();
            }
        }
    }
}
