/*
 * Holds the terminal's settings: identity and login, display and printing flags, network and
 * shutdown timings, plus a Result status and a Time string. The class is marked Serializable. The
 * constructor gives CashierLogin an empty array instead of null. ToString builds one log line in
 * which Login, Password and ConfigPassword show only as asterisks while the other listed values,
 * the shutdown schedule included, are printed.
 */
using System;


namespace Terminal.Entities
{
    [Serializable()]
    public class Point
    {
        public Point()
        {
            // An empty array lets code read CashierLogin on a newly built point without a null
            // check.
            CashierLogin = Array.Empty<string>();
        }

        public PaymentStatus Result { get; set; }

        public string Time { get; set; }

        public uint Id { get; set; }

        public uint DisplayPointId { get; set; }

        public string Login { get; set; }

        public string Password { get; set; }

        public string Version { get; set; }

        public string Address { get; set; }

        public string Place { get; set; }

        public int Price { get; set; }

        public string ProcessingCallcenter { get; set; }

        public bool PrintChequeAlways { get; set; }

        public bool PrintBasketAlways { get; set; }

        public bool HideCursor { get; set; }

        public bool IncassByRemovalStacker { get; set; }

        public bool Locked { get; set; }

        public string ClientKey { get; set; }

        public uint MemberId { get; set; }

        /// <summary>
        /// Stored as a Byte, so the interval can only be 0 to 255.
        /// </summary>
        public Byte PingInterval { get; set; }

        public int DisconnectInterval { get; set; }

        public string EnterAdmin { get; set; }

        public bool No24Hours { get; set; }

        public string ConfigPassword { get; set; }

        public bool DoNotDisconnectNetwork { get; set; }

        public bool UseAnimation { get; set; }

        public ShutdowningSchedule ShutSchedule { get; set; }

        public string TimeSynchronizeNeccesary { get; set; }

        public int MinutesBeforePowerOn { get; set; }

        public bool NeedShutdowByLock { get; set; }

        public bool DragAndDropNotSupported { get; set; }

        public bool HideCommissionsOn602 { get; set; }

        public long ParkingId { get; set; }

        public string AddInfo { get; set; }

        public string[] CashierLogin { get; set; }

        public string Viber { get; set; }

        public string ConstantCallcenter { get; set; }


        public override string ToString()
        {
            // A missing schedule prints as the text null instead of throwing; otherwise the
            // schedule's own ToString is embedded, and it puts each day on its own line.
            string sched = ShutSchedule == null ? "null" : ShutSchedule.ToString();
            // Login, Password and ConfigPassword are replaced by fixed asterisks, and seven format
            // calls are concatenated; DisplayPointId, AddInfo and CashierLogin are not included.
            return string.Format("[Point: Result={0}, Time={1}, Id={2}, Login={3}, Password={4}, Version={5}, Address={6}, Place={7}, Price={8}, ", Result, Time, Id, "*****", "*****", Version, Address, Place, Price) +
                string.Format("ProcessingCallcenter={0}, PrintChequeAlways={1}, HideCursor={2}, IncassByRemovalStacker={3}, ", ProcessingCallcenter, PrintChequeAlways, HideCursor, IncassByRemovalStacker) +
                string.Format("Locked={0}, ClientKey={1}, MemberId={2}, PingInterval={3}, DisconnectInterval={4}, EnterAdmin={5}, ", Locked, ClientKey, MemberId, PingInterval, DisconnectInterval, EnterAdmin) +
                string.Format("No24Hours={0}, ConfigPassword={1}, DoNotDisconnectNetwork={2}, UseAnimation={3}, ", No24Hours, "*****", DoNotDisconnectNetwork, UseAnimation) +
                string.Format("ShutSchedule={0}, TimeSynchronizeNeccesary={1}, MinutesBeforePowerOn={2}, ", sched, TimeSynchronizeNeccesary, MinutesBeforePowerOn) +
                string.Format("NeedShutdowByLock={0}, DragAndDropNotSupported={1}, HideCommissionsOn602={2}, ", NeedShutdowByLock, DragAndDropNotSupported, HideCommissionsOn602) +
                string.Format("ParkingId={0}], Viber={1}, ConstantCallcenter={2}, PrintBasketAlways={3}", ParkingId, Viber, ConstantCallcenter, PrintBasketAlways);
        }
    }
}
