namespace Terminal.Entities
{
    /// <summary>
    /// Запрос к серверу обновлений (Updater1), пара к Response: JSON {Type, Value}.
    /// </summary>
    public class Request
    {
        public RequestType Type { get; set; }

        public object Value { get; set; }
    }
}
