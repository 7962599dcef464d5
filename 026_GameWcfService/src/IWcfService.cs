/*
 * Defines the WCF operations clients call: sending game statistics to get a result response, and a
 * parameterless Hide.
 */
using System.ServiceModel;

namespace GameWcfService
{
    [ServiceContract]
    public interface IWcfService
    {
        [OperationContract]
        GameResultResponce SendStatistic(int status, int score, int gameTime, GameCurrency[] currencies);

        [OperationContract]
        void Hide();
    }
}
