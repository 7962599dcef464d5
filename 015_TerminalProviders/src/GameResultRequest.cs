/*
 * Request that passes "Game" to BaseRequest with cheque ids, session status, score, currencies and
 * game time.
 */
using GameWcfService;
using Newtonsoft.Json;
using Terminal.Service.Loging;

namespace Terminal.Providers
{
    public class GameResultRequest : BaseRequest
    {
        public uint[] ChequeId { get; set; }
        public int SessionStatus { get; set; }
        public int Score { get; set; }
        public GameCurrency[] Currency { get; set; }
        public int GameTime { get; set; }

        /// <summary>
        /// Parameters feed differently named properties, such as chequesId to ChequeId; arrays are
        /// kept by reference, not copied.
        /// </summary>
        public GameResultRequest(uint[] chequesId, int status, int score, GameCurrency[] currency, int gameTime)
            : base("Game")
        {
            ChequeId = chequesId;
            SessionStatus = status;
            Score = score;
            Currency = currency;
            GameTime = gameTime;
        }
    }
}
