namespace Terminal.Entities {
    /// <summary>
    /// Server data package with its result code.
    /// </summary>
    public class ReceivedPackage {
        public PaymentStatus Result { get; set; }
        /// <summary>
        /// Ответ от сервера который надо оформить:
        /// Архив из GZip
        /// </summary>
        public string Data { get; set; }
    }
}
