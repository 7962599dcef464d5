using System;


namespace Terminal.Entities
{
    /// <summary>
    /// Tracks a run of failed pings so the kiosk can decide when to shut down.
    /// </summary>
    public class ProblemWithInternet
    {
        /// <summary>
        /// Время, когда был произведен первый неудачный пинг
        /// </summary>
        public DateTime Time { get; set; }

        /// <summary>
        /// Количество попыток пинга
        /// </summary>
        public int Times { get; set; }

        /// <summary>
        /// Выключен ли уже терминал из-за отсутствия интернета?
        /// </summary>
        public bool IsShutdowned { get; set; }
    }
}
