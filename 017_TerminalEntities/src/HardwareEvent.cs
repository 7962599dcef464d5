/*
 * Records a hardware event's type, date text and value, and renders them as a tab-separated line.
 */
namespace Terminal.Entities 
{
    public class HardwareEvent
    {
        public HardwareType Type { get; set; }

        public string Date { get; set; }

        public string Value { get; set; }

        public override string ToString()
        {
            return this.Type + "\t" + this.Date + "\t" + this.Value;
        }
    }
}
