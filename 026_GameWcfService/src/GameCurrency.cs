using System.Runtime.Serialization;

namespace GameWcfService
{
    /// <summary>
    /// Валюта игры: передаётся игрой через WCF и дальше в процессинг (GameResultRequest.Currency)
    /// </summary>
    [DataContract]
    public class GameCurrency
    {
    }
}
