/*
 * Event delegate; AcceptorEventArgs resolves to the SOLVEREX type through this using.
 */
using SOLVEREX;

namespace SOLVEREX.Events
{
    public delegate void AcceptorEvent(object sender, AcceptorEventArgs e);
}
