using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Terminal.Entities;
using Terminal.Logic.Payments;
using Terminal.Providers.Processing;
using Terminal.Providers.Processing.Galmevo;
using Terminal.Service.Settings;
using Xunit;

namespace Terminal.Tests
{
    [Collection(nameof(LogicTests))]
    public class AbortLogicTests
    {
        // Adding a payment to an open basket with the pay-method choice starts the check twice (EnterData.AskPaymentMethodMode).
        // The overlapping check must end with the ThreadAbortException the check screen takes quietly (.NET 10 has no Thread.Abort).
        [Fact]
        public void OverlappingBasketCheckEndsWithTheAbortTheCheckScreenTakes()
        {
            ScratchWorkFolder.Init();
            var silent = new TcpListener(IPAddress.Loopback, 0); // a processing address that never answers
            silent.Start();
            using var server = ProcessingServer.Server.Start(new Random().Next(50000, 60000), Path.Combine(AppContext.BaseDirectory, "data.json"));
            try
            {
                ApplicationConfig.Instance.Init();
                ApplicationConfig.Instance.IP[BillingProtocol.BillingKey] = new IP_address { Domain = server.Addresses()[BillingProtocol.BillingKey].Domain };
                ApplicationConfig.Instance.Dictionaries.Dictionary = new BillingProtocol().LoadDictionary();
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
                ApplicationConfig.Instance.Init();
            }
        }
    }
}
