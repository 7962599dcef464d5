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

        // Names the callers use: another spelling gets the value of that member, a new meaning a new number.
        Modem = Gsm_CDMA_Modem,
        Mobile = Gsm_CDMA_Modem,
        Packet = Gsm_CDMA_Modem,
        Radius = Gsm_CDMA_Modem,
        RemoteModem = Gsm_CDMA_Modem,
        ZteMF190 = Gsm_CDMA_Modem,
        Cable = Lan,
        Ethernet = Lan,
        WIFI = WiFi,
        Hilink = HiLink,
        WiFiDongle = Gsm_CDMA_Modem,
    }
}
