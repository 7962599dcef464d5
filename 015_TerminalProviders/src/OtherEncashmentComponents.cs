/*
 * Plain data that carries another point's encashment record for ticket printing, together with its
 * status, a quantity, an address, a user, and external and internal point ids.
 */
using Terminal.Entities;

namespace Terminal.Providers
{
    /// <summary>
    /// Инкассация другой точки для печати талона (OtherEncashmentsResponce.Tickets)
    /// </summary>
    public class OtherEncashmentComponents
    {
        public Incassation Encashment { get; set; }
        public string Status { get; set; }
        public int InstanceQuantity { get; set; }
        public string Address { get; set; }
        public User User { get; set; }
        public uint ExternalPointId { get; set; }
        public uint InternalPointId { get; set; }
    }
}
