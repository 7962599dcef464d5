/*
 * Response returning a talon string and an answer message.
 */
namespace Terminal.Providers
{
    public class LoadTalonResponce : BaseResponce
    {
        public string Talon { get; set; }

        public string AnswerMessage { get; set; }
    }
}
