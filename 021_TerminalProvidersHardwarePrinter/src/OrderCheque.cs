/*
 * Carries a cheque's text and optional barcode as XML attributes that XmlSerializer reads and
 * writes through the parameterless constructor.
 */
using System.ComponentModel;
using System.Xml.Serialization;

namespace Terminal.Providers.Hardware.Printer
{
    public class OrderCheque
    {
        public OrderCheque() {}

        public OrderCheque(string text)
        {
            this.Text = text;
            // Empty rather than null, so it equals the DefaultValue below and XmlSerializer leaves
            // the attribute out.
            this.Barcode = string.Empty;
        }
        public OrderCheque(string text, string barcode)
        {
            this.Text = text;
            this.Barcode = barcode;
        }

        [DefaultValue("")]
        [XmlAttribute("Barcode")]
        public string Barcode { get; set; }

        [XmlAttribute("text")]
        [DefaultValue("")]
        public string Text { get; set; }
    }
}
