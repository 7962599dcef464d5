/*
 * Pairs a command value with a string payload.
 */
using MEI.Enums;

namespace MEI.Entities
{
    public struct AcceptorCommandData
    {
        public string Data { get; set; }
        public EAcceptorCommands Command { get; set; }
    }
}
