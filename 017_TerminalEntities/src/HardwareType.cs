namespace Terminal.Entities
{
    /// <summary>
    /// Hardware component kind. Values are sparse, starting at 2 and then 7 to 12, so stored
    /// numbers must not be renumbered.
    /// </summary>
    public enum HardwareType
    {
        /// <summary>
        /// Bill acceptor error, the only value below 7.
        /// </summary>
        BillError = 2,

        MotherBoard = 7,

        Processor = 8,

        Temperature = 9,

        VideoAdapter = 10,

        HardDisk = 11,

        Memory = 12,

        // Names the callers use: another spelling gets the value of that member, a new meaning a new number.
        Validator = BillError,
        Motherboard = MotherBoard,
        consoleInfo = MotherBoard,
        Disk = HardDisk,
    }
}
