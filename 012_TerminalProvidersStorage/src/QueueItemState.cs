/*
 * Processing outcomes of a queued item; the later names are aliases holding the same numeric
 * values as the first four.
 */
namespace Terminal.Providers.Storage
{
    public enum QueueItemState
    {
        None = 0,
        Success = 1,
        ErrorAndTryAgain = 2,
        ErrorAndFinish = 3,
        // Другие написания, которыми пользуются очереди (008, 019)
        Processed = Success,
        WellDone = Success,
        Repeat = ErrorAndTryAgain,
        PostPoned = ErrorAndTryAgain,
        Idle = None
    }
}
