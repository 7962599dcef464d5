/*
 * Hold the last-seen poll flags that Acceptor compares against each reply to detect changes. Both
 * are structs stored in Acceptor fields, so setting a property through the field updates the
 * stored copy.
 */
namespace SOLVEREX.Entities
{
    internal struct AcceptorNonPersistentDataEvents
    {
        public bool Stacked { get; set; }

        public bool Returned { get; set; }

        public bool Cheated { get; set; }

        public bool PowerUp { get; set; }

        public bool InvalidEscrowRequest { get; set; }

        public bool PowerUpWithBillInChannel { get; set; }
    }

    internal struct AcceptorPersistentDataEvents
    {
        public bool BillError { get; set; }

        public bool Disabled { get; set; }

        public bool CommunicationTimeout { get; set; }

        public bool CassetteFull { get; set; }

        public bool CassetteOffOrOpen { get; set; }

        public bool JammedStacker { get; set; }

        public bool JammedBill { get; set; }

        public bool Accepted { get; set; }

        public bool Push { get; set; }

        public bool CassetteAttached { get; set; }
    }
}
