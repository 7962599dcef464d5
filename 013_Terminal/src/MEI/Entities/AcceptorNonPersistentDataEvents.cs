/*
 * Last seen values of the edge-triggered status bits, kept so that Acceptor raises those events
 * only when a bit becomes set.
 */
namespace MEI.Entities
{
    public struct AcceptorNonPersistentDataEvents
    {
        public bool Stacked { get; set; }
        public bool Returned { get; set; }
        public bool Cheated { get; set; }
        public bool Rejected { get; set; }
        public bool PowerUp { get; set; }
        public bool InvalidCommand { get; set; }
    }
}
