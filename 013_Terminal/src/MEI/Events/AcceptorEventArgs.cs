/*
 * Arguments of every acceptor event. Note is set for Stacked and Escrowed, and Exception and
 * IsError for Disconnected.
 */
using System;
using MEI.Entities;

namespace MEI.Events
{
    public class AcceptorEventArgs : EventArgs
    {
        public string EventName;
        public Exception Exception;
        public bool IsError;
        public Note Note;
    }
}
