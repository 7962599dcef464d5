using System;
using System.ServiceModel;
using GameWcfService;
using Xunit;

namespace Terminal.Tests
{
    public class ProcessingTests
    {
        [Fact]
        public void GameResultPostedToWcfHostReachesHandler()
        {
            var host = new ServiceHost(typeof(WcfService), new Uri[0]);
            host.AddServiceEndpoint(typeof(IWcfService), new BasicHttpBinding(), new Uri("http://127.0.0.1:10136"));
            int got = 0;
            Func<int, int, int, GameCurrency[], GameResultResponce> handler = (s, score, t, c) =>
            {
                got = score;
                return new GameResultResponce { Result = 10, Description = "ok", Rating = new[] { new GameRating { Unit = "Point", MaxScore = 7 } } };
            };
            WcfService.OnStatisticGotten += handler;
            host.Open();
            try
            {
                var client = new ChannelFactory<IWcfService>(new BasicHttpBinding(), new EndpointAddress("http://127.0.0.1:10136")).CreateChannel();
                GameResultResponce r = client.SendStatistic(1, 42, 30, new[] { new GameCurrency() });
                Assert.Equal(42, got);
                Assert.Equal("ok", r.Description);
                Assert.Equal(7u, r.Rating[0].MaxScore);
                client.Hide();
            }
            finally { host.Close(); WcfService.OnStatisticGotten -= handler; }
        }
    }
}
