namespace Rescuer.Client.Entities
{
    public enum NetworkTypeInterface
    {
        /// <summary>
        /// None means no link type is set; UpNetwork logs it as unrecognized and stops.
        /// </summary>
        None = 0,
        /// <summary>
        /// Device with auto config may be GSM or CDMA modem
        /// </summary>
        Gsm_CDMA_Modem = 1,
        Lan,
        WiFi,
        PPPoE,
        HiLink
    }
}
