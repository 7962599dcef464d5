/*
 * Last seen values of the status bits reported on both transitions. A null CassetteAttached means
 * no cassette status has been seen yet.
 */
namespace MEI.Entities
{
    public struct AcceptorPersistentDataEvents
    {
        public bool Escrowed { get; set; }
        public bool CassetteFull { get; set; }
        public bool Jammed { get; set; }
        public bool Failure { get; set; }
        public bool Push { get; set; }
        public bool? CassetteAttached { get; set; }
    }
}
