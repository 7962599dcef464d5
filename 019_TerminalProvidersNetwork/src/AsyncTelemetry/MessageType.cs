/*
 * Kinds of frame payload; the receive loop handles only Command and EventAck.
 */
namespace Terminal.Providers.Network.AsyncTelemetry
{
    public enum MessageType
    {
        Event,
        Command,
        EventAck,
        CommandAck,
    }
}
