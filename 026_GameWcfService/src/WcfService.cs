/*
 * Forwards each WCF call to static events shared by every service instance: SendStatistic returns
 * the handler's response, and Hide raises OnGameLoaded.
 */
using System;
using System.ServiceModel;

namespace GameWcfService
{
    public class WcfService : IWcfService
    {
        public static event Func<int, int, int, GameCurrency[], GameResultResponce> OnStatisticGotten;
        public static event Action OnGameLoaded;
        public void Hide()
        {
            OnGameLoaded?.Invoke();
        }

        public GameResultResponce SendStatistic(int status, int score, int gameTime, GameCurrency[] currencies)
        {
            // A handler must be subscribed before any call arrives; with several subscribed, the
            // last one's return value is used.
            GameResultResponce result = OnStatisticGotten(status, score, gameTime, currencies);

            return result;
        }
    }
}
