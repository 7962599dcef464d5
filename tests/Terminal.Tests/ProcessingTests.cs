/*
 * Runs BillingProtocol's calls against an in-process processing server started for each test over
 * a private copy of data.json. Each test then checks what BillingProtocol returns and the request
 * bodies the server recorded. The constructor creates a GUID-named temp folder, points the shared
 * ApplicationConfig.Instance billing address at the server's port and sets the point credentials.
 * Dispose stops the server and deletes the folder. ApplicationConfig.Instance and
 * Providers.AppConfig are process-wide, so the Processing collection runs these tests without
 * parallelism.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text.Json.Nodes;
using GameWcfService;
using System.Threading;
using Terminal.Entities;
using Terminal.Mediator;
using Terminal.Providers.Processing;
using Terminal.Providers.Processing.Galmevo;
using Terminal.Providers.Storage;
using Terminal.Service.Settings;
using Xunit;
using KeysSettings = Terminal.Service.Settings.KeysSettings;

namespace Terminal.Tests
{
    using Payment = Terminal.Entities.Payment;

    /// <summary>
    /// Обмен с процессингом против stand-in сервера (stubs/ProcessingServer), запущенного в процессе теста
    /// </summary>
    /// <summary>
    /// Тесты меняют общий ApplicationConfig.Instance (адрес процессинга, точка): идут одни, после остальных
    /// </summary>
    [CollectionDefinition("Processing", DisableParallelization = true)]
    public class ProcessingCollection { }

    [Collection("Processing")]
    public class ProcessingTests : IDisposable
    {
        /// <summary>
        /// Started in the constructor on this instance's data.json copy. Its Records hold each
        /// request as a Kind and a Body, which Recorded reads.
        /// </summary>
        readonly ProcessingServer.Server _server;
        /// <summary>
        /// One folder per test instance, so the server data and the downloaded key files of one
        /// test aren't seen by another; Dispose deletes it recursively.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), "processing-" + Guid.NewGuid().ToString("N"));

        public ProcessingTests()
        {
            Directory.CreateDirectory(_dir);
            // The server is started on the copy in _dir, so everything the test touches sits in
            // the folder Dispose removes.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "data.json"), Path.Combine(_dir, "data.json"));
            _server = ScratchWorkFolder.StartServer(Path.Combine(_dir, "data.json"));
            var config = ApplicationConfig.Instance;
            // Replaces the whole address map rather than editing it, so unreachable addresses set
            // by WithoutConnectionLoadersThrowAndPaymentWaits or the connection-plan test don't
            // carry over into the next test.
            config.IP = new Dictionary<string, IP_address> { { BillingProtocol.BillingKey, new IP_address { Domain = $"http://127.0.0.1:{_server.Port}/" } }, { "MQ", new IP_address { Domain = "127.0.0.1", Port = 61613 } } };
            // The credentials go into both ApplicationConfig.Point and Providers.AppConfig.
            // UnknownPointGetsNoKeysButAuthError changes Point.Password, so this reset keeps later
            // tests authorised.
            config.Point = new Point { Login = "point1", Password = "point1pass" };
            Terminal.Providers.AppConfig.Login = "point1";
            Terminal.Providers.AppConfig.Password = "point1pass";
        }

        public void Dispose()
        {
            _server.Dispose();
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Gives the Body of the latest record of that Kind. It is null if none was recorded or the
        /// body isn't a JSON object. Taking the last one keeps earlier calls in the same test from
        /// matching.
        /// </summary>
        JsonObject Recorded(string kind) => _server.Records.LastOrDefault(r => (string)r["Kind"] == kind)?["Body"] as JsonObject;

        [Fact]
        public void RegisteredPointDownloadsItsKeys()
        {
            // Keys is set through reflection, which points the key files at _dir/settings/ instead
            // of the configured location.
            typeof(ApplicationConfig).GetProperty("Keys").SetValue(ApplicationConfig.Instance, new KeysSettings { Path = _dir + "/settings/", PrivateName = "private.key", PublicName = "public.key" });
            ApplicationConfig.Instance.NetworkSettings = new NetworkSettings { UsedServer = ServerInterface.System };

            new BillingProtocol().LoadKeys();

            // The two files are told apart by content: the private key text holds a <D> element
            // and the public one must not.
            Assert.Contains("<D>", File.ReadAllText(_dir + "/settings/private.key"));
            Assert.DoesNotContain("<D>", File.ReadAllText(_dir + "/settings/public.key"));
        }

        [Fact]
        public void UnknownPointGetsNoKeysButAuthError()
        {
            typeof(ApplicationConfig).GetProperty("Keys").SetValue(ApplicationConfig.Instance, new KeysSettings { Path = _dir + "/settings/", PrivateName = "private.key", PublicName = "public.key" });
            ApplicationConfig.Instance.NetworkSettings = new NetworkSettings { UsedServer = ServerInterface.System };
            // Only Point.Password is wrong. LoadKeys must then throw ObjectNotFoundException with
            // AuthError and must not have written a private key file.
            ApplicationConfig.Instance.Point.Password = "wrong";

            var e = Assert.Throws<ObjectNotFoundException>(() => new BillingProtocol().LoadKeys());
            Assert.Equal(PaymentStatus.AuthError, e.Status);
            Assert.False(File.Exists(_dir + "/settings/private.key"));
        }

        [Fact]
        public void DictionariesLoad()
        {
            var billing = new BillingProtocol();
            Dictionary dictionary = billing.LoadDictionary();
            // Status and hash come back through out parameters. The test needs every returned
            // commission to be of the requested Standard type.
            Commission[] commissions = billing.LoadCommission(CommissionType.Standard, out PaymentStatus status, out string hash).ToArray();

            Assert.Equal("Поповнення рахунку", dictionary.Items.First().Name("UA"));
            Assert.Equal(PaymentStatus.ActionOk, status);
            Assert.Equal(new[] { CommissionType.Standard }, commissions.Select(c => c.CommissionType).Distinct());
            Assert.NotNull(hash);
        }

        [Fact]
        public void VerifiedAccountIsPaidAndRecorded()
        {
            var billing = new BillingProtocol();
            var payment = new Payment { ItemId = 1, AdditionalIdents = new List<string> { "0501234567" }, AmountToCredited = 100, Nominals = new List<MoneyNominalForPay>() };

            // CheckContract runs before PayDirect. The recorded Pay body must then match the
            // payment's cheque, its first additional ident and the 100 credited.
            billing.CheckContract(payment, 0, null, 0, null, null, null);
            billing.PayDirect(payment);

            Assert.Equal(PaymentStatus.ActionOk, payment.Status);
            JsonObject paid = Recorded("Pay");
            Assert.Equal(payment.Cheque, (string)paid["ChequeId"]);
            Assert.Equal("0501234567", (string)paid["Account"]);
            Assert.Equal(100m, (decimal)paid["PayAmount"]);
        }

        // Item 3's check gives data.json's non-auth limit below the item's maximum (CheckContract's "До"/"Більше");
        // after a Diia link with no cheque (the account page) is confirmed, the next check carries data.json's Diia maximum
        [Fact]
        public void NonAuthLimitComesFromDataAndAccountPageDiiaRaisesTheMaximum()
        {
            var billing = new BillingProtocol();
            var payment = new Payment { ItemId = 3, AdditionalIdents = new List<string> { "654321" } };
            billing.CheckContract(payment, 0, null, 0, null, null, null);
            Assert.Equal(1000m, payment.NonAuthLimit);
            Assert.False(payment.DisplayData.ContainsKey("MaxPayAmount"));

            // The empty virtualDiia file is written between getting the link and asking its
            // status. After that, the repeated check is expected to carry MaxPayAmount.
            var link = billing.GetDiiaLink(null);
            File.WriteAllText(Path.Combine(_dir, "virtualDiia"), "");
            billing.GetDiiaStatus(link.DiiaId);
            billing.CheckContract(payment, 0, null, 0, null, null, null);
            Assert.Equal("29999", payment.DisplayData["MaxPayAmount"]);
        }

        [Fact]
        public void UnknownAccountIsNotFound()
        {
            var payment = new Payment { ItemId = 1, AdditionalIdents = new List<string> { "000" } };
            var e = Assert.Throws<PaymentProtocolException>(() => new BillingProtocol().CheckContract(payment, 0, null, 0, null, null, null));
            Assert.Equal(PaymentStatus.ErrorCheckIdentifierNotFound, e.Status);
        }

        // BillingProtocol.CheckContractPackage sends the recipient the customer picked
        [Fact]
        public void PackageVerifyCarriesTheRecipientInfoId()
        {
            // No server call: the request is only serialised. Its last argument, 5, is expected at
            // OriginInfo.RecipientInfoId. The int? cast yields null rather than throwing if that
            // node is missing.
            var request = new Terminal.Providers.RequestPackage6(1, new[] { "0501234567" }, 0, PaymentType.Complex, 0, null, 5);
            Assert.Equal(5, (int?)JsonNode.Parse(request.ToString())["OriginInfo"]?["RecipientInfoId"]);
        }

        [Fact]
        public void EncashmentIsSent()
        {
            var encashment = new Incassation { Uid = 77, CashierId = 7 };
            // Three 100 banknotes. The recorded Encashment body must carry Uid 77 as
            // EncashmentGuid and Count 3 in its first nominal.
            encashment.Nominals.Add(new Incassation.MoneyNominalForEncashment(100, MoneyType.Banknote) { Count = 3 });

            Assert.Equal(PaymentStatus.ActionOk, new BillingProtocol().Incassation(encashment));
            JsonObject sent = Recorded("Encashment");
            Assert.Equal(77UL, (ulong)sent["EncashmentGuid"]);
            Assert.Equal(3, (int)sent["Nominals"][0]["Count"]);
        }

        [Fact]
        public void WithoutConnectionLoadersThrowAndPaymentWaits()
        {
            // Port 1 on loopback has no listener. The billing, network-check and connection-plan
            // keys all point there, so no route leads to the server.
            foreach (string key in new[] { BillingProtocol.BillingKey, "CheckNetwork", "ConnectionPlan1" })
                ApplicationConfig.Instance.IP[key] = new IP_address { Domain = "http://127.0.0.1:1/" };
            var billing = new BillingProtocol();
            var payment = new Payment { Cheque = "5", Nominals = new List<MoneyNominalForPay>() };

            Assert.Contains("Не удалось", Assert.Throws<ObjectNotFoundException>(() => billing.LoadDictionary()).Message);
            // Unlike LoadDictionary, PayDirect doesn't throw here. It returns the payment with
            // ConnectionRefused as its status.
            Assert.Equal(PaymentStatus.ConnectionRefused, billing.PayDirect(payment).Status);
            Assert.False(BillingProtocol.NetworkConnected);
            Assert.False(BillingProtocol.PingAlternative());
            Assert.False(BillingProtocol.UpdateConfigUrl(false));
        }

        [Fact]
        public void ConnectionPlanGivesTheAddressesKeptForTheNextStart()
        {
            // Init prepares the scratch work folder. The seeded WrapperIP is loaded first so the
            // finally block can put it back.
            ScratchWorkFolder.Init();
            var seeded = TotalStorage.Instance.SettingsData.Load<WrapperIP>();
            ApplicationConfig.Instance.IP = new Dictionary<string, IP_address> { { "ConnectionPlan1", new IP_address { Domain = $"http://127.0.0.1:{_server.Port}/connection-plan" } } };
            try
            {
                // UpdateConfigUrl fetches the plan from the server's connection-plan path. Init
                // then rereads the addresses, and the billing domain is expected to be the
                // server's root.
                Assert.True(BillingProtocol.UpdateConfigUrl(false));
                ApplicationConfig.Instance.Init();
                Assert.Equal($"http://127.0.0.1:{_server.Port}/", ApplicationConfig.Instance.IP[BillingProtocol.BillingKey].Domain);
                Assert.True(BillingProtocol.PingAlternative());
            }
            finally { TotalStorage.Instance.SettingsData.Store(seeded); }   // the seeded addresses, which other tests read
        }

        [Fact]
        public void AdvertisingShowsAreSentAndRecorded()
        {
            // The statistics are sent as their ToString text. The first screensaver entry's To
            // time is read back from the recorded body.
            var statistics = new AdvertisingStatistics("point1", "point1pass", null) { Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") };
            statistics.Add(new AdvertisingEntires(5));
            statistics.ScreensaversLog[0].Add("10:00:00", "10:00:30");

            Assert.Equal(PaymentStatus.Success, new BillingProtocol().SendStatisticsAdvertising(statistics.ToString()));
            Assert.Equal("10:00:30", (string)Recorded("ScreensaversLog")["ScreensaversLog"][0]["Times"][0]["To"]);
        }

        [Fact]
        public void GameResultPostedToWcfHostReachesProcessing()
        {
            // Up to 21 tries, 500 ms apart. On the last try the exception filter is false, so the
            // HttpListenerException propagates and fails the test.
            for (int attempt = 0; ; attempt++)
            {
                // 127.0.0.1:10135 is the game's fixed address: a test run of another worktree may hold it a moment
                try { GameController.Instance.StartWcfHost(); break; }
                catch (System.Net.HttpListenerException) when (attempt < 20) { Thread.Sleep(500); }
            }
            // A plain BasicHttpBinding client on the host's fixed address takes the game's side of
            // the exchange.
            var client = new ChannelFactory<IWcfService>(new BasicHttpBinding(), new EndpointAddress("http://127.0.0.1:10135")).CreateChannel();

            // The score 42 must reach processing as the recorded Game body's Score, and the host
            // must answer Done with place 1.
            GameResultResponce result = client.SendStatistic(1, 42, 30, new GameCurrency[0]);

            Assert.Equal(PaymentStatus.Done, (PaymentStatus)result.Result);
            Assert.Equal(42, (int)Recorded("Game")["Score"]);
            Assert.Equal(1u, result.PlaceRatingSistema);
        }
    }
}
