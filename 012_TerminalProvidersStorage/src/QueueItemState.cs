namespace Terminal.Providers.Storage
{
    /// <summary>
    /// ErrorAndTryAgain keeps an item for another attempt; ErrorAndFinish ends its processing.
    /// </summary>
    public enum QueueItemState
    {
        None = 0,
        Success = 1,
        ErrorAndTryAgain = 2,
        ErrorAndFinish = 3
    }
}
