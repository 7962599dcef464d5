/*
 * Payload for every Acceptor event. EventName separates cases that share one event, ErrorCode is
 * set for bill errors, Exception and IsError for disconnects, and Note for escrow, stack and
 * return.
 */
using System;
using SOLVEREX.Entities;

namespace SOLVEREX.Events
{
    public class AcceptorEventArgs : EventArgs
    {
        public int ErrorCode;
        public string EventName;
        public Exception Exception;
        public bool IsError = false;
        public Note Note;
    }
}
