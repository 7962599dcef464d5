/*
 * Carries a bill value together with a cancel flag that starts false.
 */
using System.ComponentModel;

namespace MEI.Events
{
    public class BillStackedEventArgs : CancelEventArgs
    {
        public BillStackedEventArgs(int value)
        {
            Value = value;
            Cancel = false;
        }

        public int Value { get; set; }
    }
}
