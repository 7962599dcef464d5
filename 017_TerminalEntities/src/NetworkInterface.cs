namespace Terminal.Entities
{
    /// <summary>
    /// Network connection kind. None is 0 and is the default value.
    /// </summary>
    public enum NetworkInterface
    {
        None = 0,
        Gsm_CDMA_Modem = 1,
        Lan = 2,
        WiFi = 3,
        PPPoE = 4,
        HiLink = 5,
    }
}
