/*
 * Holds a terminal shutdown timetable: a time string for each weekday, an everyday time, a wake-up
 * time and flags. Entries go in through Add and come back either parsed, through the TimeSpan
 * overload of GetTime, or raw, through the string overload. ToString lists every day on its own
 * line. Custom can be set only through the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Text;
using System.Globalization;

namespace Terminal.Entities
{
    public class ShutdowningSchedule
    {
        public Dictionary<DayOfWeek, string> Days { get; set; }

        public string Everyday { get; set; }

        public bool Custom { get; private set; }

        public string WakeUp { get; set; }

        /// <summary>
        /// Если параметр выставлен, терминал после наступления рабочего времени не перестает совершать попыток
        /// пингануть сервер
        /// </summary>
        public bool DoNotDetectWorkingTimeAfterShutdown { get; set; }

        public ShutdowningSchedule(bool custom)
        {
            Days = new Dictionary<DayOfWeek, string>();
            Custom = custom;
        }

        public void Add(DayOfWeek day, string time)
        {
            // Dictionary.Add throws when the day already has a time, so each day can be added only
            // once.
            Days.Add(day, time);
        }

        public bool GetTime(DayOfWeek day, out TimeSpan timeSpan)
        {
            // On every false return timeSpan is zero. A missing day or an empty string fails
            // without parsing, and otherwise the text is parsed with Russian culture, so "22:30"
            // gives 22 hours 30 minutes.
            timeSpan = new TimeSpan();
            string time;
            if (!Days.TryGetValue(day, out time) || String.IsNullOrEmpty(time)) return false;
            return TimeSpan.TryParse(time, new CultureInfo("ru-RU"), out timeSpan);
        }

        public string GetTime(DayOfWeek day)
        {
            // Returns an empty string, not null, for a day that has no entry.
            return Days.ContainsKey(day) ? Days[day] : "";
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(300);
            foreach (var day in Days.Keys)
            {
                sb.Append(string.Format("{0} - {1}\n", day, Days[day]));
            }
            return string.Format("[ShutdowningSchedule: Days={0}, Everyday={1}, Custom={2}, WakeUp={3}, ", sb, Everyday, Custom, WakeUp) +
                string.Format("DoNotDetectWorkingTimeAfterShutdown={0}]", DoNotDetectWorkingTimeAfterShutdown);
        }
    }
}
