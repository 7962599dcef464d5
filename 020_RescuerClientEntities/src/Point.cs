/*
 * Holds a point's settings as mutable properties with no logic of their own, so new instances have
 * false, 0 and null until filled. Numeric types are the only bounds: Id, DisplayPointId and
 * MemberId are unsigned, and PingInterval is a byte from 0 to 255. Time-like values such as Time
 * and TimeSynchronizeNeccesary stay strings and are not parsed here.
 */
using System;

namespace Rescuer.Client.Entities
{
    /// <summary>
    ///     Настройки
    /// </summary>
    public class Point
    {
        public string Time
        {
            get; set;
        }

        public uint Id
        {
            get; set;
        }

        public uint DisplayPointId
        {
            get; set;
        }

        public string Login
        {
            get; set;
        }

        public string Password
        {
            get; set;
        }

        public string Version
        {
            get; set;
        }

        public string Address
        {
            get; set;
        }

        public string Place
        {
            get; set;
        }

        public int Price
        {
            get; set;
        }

        public string ProcessingCallcenter
        {
            get; set;
        }

        public bool PrintChequeAlways
        {
            get; set;
        }

        public bool PrintBasketAlways
        {
            get; set;
        }

        public bool HideCursor
        {
            get; set;
        }

        public bool IncassByRemovalStacker
        {
            get; set;
        }

        public bool Locked
        {
            get; set;
        }

        public string ClientKey
        {
            get; set;
        }

        public uint MemberId
        {
            get; set;
        }

        public byte PingInterval
        {
            get; set;
        }

        /// <summary>
        /// Unlike PingInterval, this is a signed int, so negative values are not excluded.
        /// </summary>
        public int DisconnectInterval
        {
            get; set;
        }

        public string EnterAdmin
        {
            get; set;
        }

        public bool No24Hours
        {
            get; set;
        }

        public string ConfigPassword
        {
            get; set;
        }

        public bool DoNotDisconnectNetwork
        {
            get; set;
        }

        public bool UseAnimation
        {
            get; set;
        }

        /// <summary>
        /// Null until assigned; ShutdowningSchedule's only constructor needs the custom flag.
        /// </summary>
        public ShutdowningSchedule ShutSchedule
        {
            get; set;
        }

        public string TimeSynchronizeNeccesary
        {
            get; set;
        }

        public int MinutesBeforePowerOn
        {
            get; set;
        }

        public bool NeedShutdowByLock
        {
            get; set;
        }

        public bool DragAndDropNotSupported
        {
            get; set;
        }

        public bool HideCommissionsOn602
        {
            get; set;
        }

        /// <summary>
        /// A long, unlike the unsigned int ids above.
        /// </summary>
        public long ParkingId
        {
            get; set;
        }

        public string AddInfo
        {
            get; set;
        }

        /// <summary>
        /// May be null or empty; nothing here guarantees any entries.
        /// </summary>
        public string[] CashierLogin
        {
            get; set;
        }

        public string Viber
        {
            get; set;
        }

        public string ConstantCallcenter
        {
            get; set;
        }
    }
}
