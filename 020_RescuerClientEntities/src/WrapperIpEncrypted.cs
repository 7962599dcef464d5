namespace Rescuer.Client.Entities
{
    /// <summary>
    /// Reserve copy of the address dictionary (file ReserveCopies/WrapperIpEncrypted): Body is the
    /// Base64 of a BinaryFormatter Dictionary&lt;string, IP_address&gt;, as in Terminal.Entities.WrapperIP.
    /// </summary>
    public class WrapperIpEncrypted
    {
        public string Body { get; set; }
    }
}
