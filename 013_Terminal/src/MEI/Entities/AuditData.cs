/*
 * Counters from the acceptor's audit data; every field defaults to zero.
 */
namespace MEI.Entities
{
    public struct AuditData
    {
        public int DocumentsStacked;
        public int TotalOperatingHours;
        public int TotalPowerUps;
        public int TotalCassettesFull;
        public int TotalCassettesRemoved;
    }
}
