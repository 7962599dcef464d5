/*
 * Read-only capability flags for a printer: small font and template-cheque printing, both false
 * unless a constructor sets them. SmallFont is virtual so a subclass can report its own value.
 */
namespace Terminal.Providers.Hardware.Printer
{
    public class PrinterPossibility
    {
        private readonly bool _canPrintTemplateCheque;
        private readonly bool _smallFont;

        public PrinterPossibility()
        {
            _smallFont = false;
        }

        /// <summary>
        /// Chains to the two-flag constructor with template printing off, then assigns the same
        /// small-font value again.
        /// </summary>
        public PrinterPossibility(bool smallFont) : this(smallFont, false)
        {
            _smallFont = smallFont;
        }

        public PrinterPossibility(bool smallFont, bool canPrintTemplateCheque)
        {
            _smallFont = smallFont;
            _canPrintTemplateCheque = canPrintTemplateCheque;
        }

        public bool CanPrintTemplateCheque
        {
            get { return _canPrintTemplateCheque; }
        }

        public virtual bool SmallFont
        {
            get { return _smallFont; }
        }
    }
}
