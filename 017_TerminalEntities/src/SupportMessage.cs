/*
 * A support message with a numeric id, text and a time string.
 */
namespace Terminal.Entities
{
    public class SupportMessage
    {
        public ulong Id { get; set; }

        public string Text { get; set; }

        public string Time { get; set; }
    }
}
