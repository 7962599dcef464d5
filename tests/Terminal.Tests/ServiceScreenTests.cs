using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Terminal.Entities;
using Terminal.Logic.Payments;
using Terminal.Mediator;
using Terminal.Payment.UI;
using Terminal.Providers.Processing.Galmevo;
using Terminal.Service.Settings;
using Xunit;

namespace Terminal.Tests
{
    // 009 service screens (cabinet and payer authorisation, encashment, game) through the code they call,
    // against the stand-in processing server on a free port.
    [Collection("Processing")]
    public class ServiceScreenTests : IDisposable
    {
        readonly ProcessingServer.Server _server;

        public ServiceScreenTests()
        {
            ScratchWorkFolder.Init();
            _server = ScratchWorkFolder.StartServer();
            ApplicationConfig.Instance.Init();
            foreach (var a in _server.Addresses())
                ApplicationConfig.Instance.IP[a.Key] = new IP_address { Domain = a.Value.Domain, Port = a.Value.Port };
        }

        public void Dispose()
        {
            ApplicationConfig.Instance.Init();
            _server.Dispose();
        }

        bool ServerGot(string kind, string field, string value) => _server.Records.Any(r => (string)r["Kind"] == kind && r["Body"][field]?.ToString() == value);

        // Personal cabinet (AuthorizationAPI.PersonalCabinet): the phone gets a session and a code (the stand-in records it);
        // a wrong code is refused while tries are left (the kiosk shows 2, then 1), the third spends the session, the code opens it.
        [Fact]
        public void PhoneLoginOpensThePersonalCabinetOnlyWithTheSessionsCode()
        {
            PreAuthResult spent = PersonalPaymentLogic.GetPreAuthResult(380501234567), session = PersonalPaymentLogic.GetPreAuthResult(380501234567);
            Assert.Equal((PaymentStatus.Success, PaymentStatus.Success), (spent.Result, session.Result));
            string Code(PreAuthResult s) => (string)_server.Records.Last(r => (string)r["Kind"] == "PreAuth" && r["Body"]["Session"]?.ToString() == s.Session.ToString())["Body"]["ConfirmationCode"];
            string Wrong(PreAuthResult s) => Code(s) == "9999" ? "1234" : "9999";
            // after three wrong codes the session's own code is refused too
            Assert.Equal(new[] { PaymentStatus.InvalidPassword, PaymentStatus.InvalidPassword, PaymentStatus.LimitInputOfConfirmCodeInvalid, PaymentStatus.LimitInputOfConfirmCodeInvalid },
                new[] { Wrong(spent), Wrong(spent), Wrong(spent), Code(spent) }.Select(code => PersonalPaymentLogic.GetPayments(spent.Session, code).Result));

            Assert.Equal(PaymentStatus.InvalidPassword, PersonalPaymentLogic.GetPayments(session.Session, Wrong(session)).Result);
            PersonalPaymentPackage payments = PersonalPaymentLogic.GetPayments(session.Session, Code(session));
            Assert.Equal(PaymentStatus.Success, payments.Result);
            PersonalPaymentLogic.OpenSession(payments);
            Assert.True(PersonalPaymentLogic.IsOpenedSession);
            PersonalPaymentLogic.CloseSession();
        }

        // Payer authorisation by call (PayerAuthorization.CallAgain): the server gives a code and how long it holds.
        [Fact]
        public void PayerGetsAConfirmationCodeByCall()
        {
            var answer = new BillingProtocol().GetPayerConfirmCode("380501234567", 1, new[] { "5" });
            Assert.Equal(PaymentStatus.Ok, answer.Result);
            Assert.Matches("^[0-9]{4}$", answer.ConfirmCode);
            Assert.True(answer.ConfirmCodeTimeExpireSeconds > 0);
        }

        // Encashment (SendIncass -> Administrator.SendEncashment): the cashier logs in at the server, billing's copy
        // of the open encashment agrees with the terminal's, and the encashment goes out under that cashier.
        [Fact]
        public void CashierLogsInAndTheEncashmentIsSentUnderHisId()
        {
            var billing = new BillingProtocol();
            User cashier = billing.CashierAuth(new User { Login = "cashier", Password = "1234" });
            Assert.Equal(7, cashier.CashierId);

            var logic = new PaymentLogic();
            var open = logic.CurrentMoneyEncashment;
            Assert.True(open.IsEquals(billing.GetIncassFromBilling(open, cashier.CashierId).Nominals.ToList()));
            // the status Administrator.SendEncashment reports as sent
            Assert.Equal(PaymentStatus.Delivered, logic.SendMoneyIncassation(cashier));
            Assert.True(ServerGot("Encashment", "EncashmentGuid", open.Uid.ToString()));
            Assert.True(ServerGot("Encashment", "CashierId", "7"));
        }

        // RepairIncass ("Відправити зайві гроші"): its payment to item 1617 is checked as the screen waits for it (CorrectAnketa),
        // the notes taken leave it in Start, and the exit sends it.
        [Fact]
        public void SurplusMoneyIsCheckedTakenAndSent()
        {
            var logic = new PaymentLogic();
            var payment = new Entities.Payment { Created = DateTime.Now, ItemId = 1617, Type = PaymentType.ForPayment };
            payment.AdditionalIdents.Add("");
            Assert.Equal(Providers.Processing.CheckIdentAgregateAnswerType.CorrectAnketa, logic.CheckDetails(payment, null, null, true).Answer);
            logic.AddMoneyCash(100, MoneyType.Note, false);
            Assert.Equal(PaymentStatus.Start, logic.GetCurrentPayment().Status);
            logic.Pay();
            Assert.True(ServerGot("Pay", "ItemId", "1617"));
        }

        // SendIncass and Administrator show the refusal by the exception's text and keep the login form.
        [Fact]
        public void WrongCashierPasswordIsRefused()
        {
            var refused = Assert.ThrowsAny<Exception>(() => new BillingProtocol().CashierAuth(new User { Login = "cashier", Password = "0000" }));
            Assert.Equal("authError", refused.Message);
        }

        // The page that asks for a field after payment (AuthorizationAPI) takes the field's keyboard type: with the
        // letter keyboard (InputType.Eng) it opens with its own display, not the numeric one.
        [Fact]
        public void AuthorizationPageOpensWithTheLetterKeyboard()
        {
            UiTests.StandInFonts();
            var args = new Dictionary<string, object> { ["inputType"] = InputType.Eng, ["title"] = "Рахунок", ["automaticGoNext"] = false, ["useSmsButton"] = false };
            Assert.True(Authorization.Instance.Initialize(args));
        }

        // Game page: GameController starts the game from <work>/Game under Mono (here the stand-in of stubs/Game); the
        // game reports through the WCF host and its result reaches processing.
        [Fact]
        public void GameStartedByTheKioskPostsItsResultToProcessing()
        {
            string repo = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(repo, "Terminal.sln"))) repo = Path.GetDirectoryName(repo);
            string game = Directory.CreateDirectory(Path.Combine(Directory.GetParent(ApplicationConfig.Instance.WorkDir).FullName, "Game")).FullName;
            File.Copy(Path.Combine(repo, "work", "Game", "SisGame.exe"), Path.Combine(game, "SisGame.exe"), true);
            bool loaded = false;
            GameController.Instance.OnGameLoaded += () => loaded = true;
            for (int attempt = 0; ; attempt++)
            {
                // 127.0.0.1:10135 is the game's fixed address: a test run of another worktree may hold it a moment
                try { GameController.Instance.StartWcfHost(); break; }
                catch (System.Net.HttpListenerException) when (attempt < 20) { Thread.Sleep(500); }
            }

            GameController.Instance.StartGame(null, new uint[] { 5 }, 100, 60, 200, 30);

            Assert.True(loaded);
            Assert.True(ServerGot("Game", "SessionStatus", "1"));
        }
    }
}
