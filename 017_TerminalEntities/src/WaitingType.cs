namespace Terminal.Entities
{
    /// <summary>
    /// Kind of wait shown on the Waiting page. None is 0.
    /// </summary>
    public enum WaitingType : byte
    {
        None = 0,
        Verify = 1,
        LoadItem = 2,
        Pay = 3,
        AuthUser = 4,
        Residue = 5,

        // Names the callers use: another spelling gets the value of that member, a new meaning a new number.
        ItemLoading = LoadItem,
        WaitResultPayment = Pay,
        InfinityWithCancelButton = 6,
        InfinityWithoutCancelButton = 7,
        WithImage = 8,
        Default = WithImage,
        WithoutImage = 9,
    }
}
