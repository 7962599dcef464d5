using MEI;

namespace MEI.Events
{
    /// <summary>
    /// Delegates with the same signature do not convert to each other, so the SOLVEREX handler cannot be
    /// used here.
    /// </summary>
    public delegate void AcceptorEvent(object sender, AcceptorEventArgs e);
}
