/*
 * Change callback that passes the new cassette status first, then the old one.
 */
namespace Terminal.Providers.Hardware.BillValidator
{
    public delegate void CasseteStatusChangedEventHandler(CasseteStatus currentCasseteStatus, CasseteStatus previousCasseteStatus);
}
