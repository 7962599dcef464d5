/*
 * Plain holder for an uploaded packet with its point, command id and file name. Date is a string,
 * so no format is enforced.
 */
namespace Rescuer.Client.Entities
{
    public class Upload
    {
        public byte[] Packet { get; set; }

        public uint Point { get; set; }

        public string Date { get; set; }

        public uint CommandId { get; set; }

        public string FileName { get; set; }
    }
}
