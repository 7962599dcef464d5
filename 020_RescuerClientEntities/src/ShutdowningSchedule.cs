/*
 * Stores shutdown times per weekday as strings, plus everyday and wake-up strings, and parses a
 * day's entry into a TimeSpan on demand. Custom is fixed by the constructor, and Days always
 * starts empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Rescuer.Client.Entities
{
    public class ShutdowningSchedule
    {
        public Dictionary<DayOfWeek, string> Days { get; set; }
        public string                        Everyday { get; set; }
        public string                        WakeUp { get; set; }
        public bool                          Custom { get; private set; }

        public bool DoNotDetectWorkingTimeAfterShutdown
        {
            get; set;
        }

        public ShutdowningSchedule(bool custom)
        {
            Days = new Dictionary<DayOfWeek, string>();
            Custom = custom;
        }

        /// <summary>
        /// Uses Dictionary.Add, so adding the same day twice throws ArgumentException.
        /// </summary>
        public void Add(DayOfWeek day, string time)
        {
            Days.Add(day, time);
        }

        /// <summary>
        /// Unlike the string overload, this indexes directly and throws KeyNotFoundException for a
        /// day never added. A null or empty entry returns false. Otherwise the text is parsed with
        /// ru-RU culture: "22:30" gives 22 h 30 min, and invalid text returns false.
        /// </summary>
        public bool GetTime(DayOfWeek day, out TimeSpan timeSpan)
        {
            timeSpan = new TimeSpan();
            var temp = Days[day];
            if (string.IsNullOrEmpty(temp))
            {
                return false;
            }

            return TimeSpan.TryParse(temp, new CultureInfo("ru-RU"), out timeSpan);
        }

        /// <summary>
        /// Returns "" for a day never added.
        /// </summary>
        public string GetTime(DayOfWeek day)
        {
            return Days.ContainsKey(day) ? Days[day] : "";
        }
    }
}
