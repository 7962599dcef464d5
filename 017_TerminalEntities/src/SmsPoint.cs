/*
 * An SMS with a phone and content, tied to a point and a member.
 */
namespace Terminal.Entities
{
    public class SmsPoint
    {
        public int ID { get; set; }
        public uint PointID { get; set; }
        public uint MemberID { get; set; }
        public string Phone { get; set; }
        public string Content { get; set; }
    }
}
