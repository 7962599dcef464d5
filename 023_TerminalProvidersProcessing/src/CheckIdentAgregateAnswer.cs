/*
 * Holds the outcome of an identification check: answer type and message text.
 */
using Terminal.Entities;

namespace Terminal.Providers.Processing
{
    public class CheckIdentAgregateAnswer
    {
        public CheckIdentAgregateAnswerType Answer { get; set; }
        public string AnswerMessage { get; set; }
    }
}
