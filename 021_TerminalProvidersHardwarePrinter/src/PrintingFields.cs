/*
 * Mutable holder for receipt values: the names, numbers and amounts given to the constructors,
 * plus header, footer and two extra text fields. Both constructors set Header, Footer, Par1 and
 * Par2 to empty strings. HeaderLines and FooterLines stay null until assigned, and Term_id and
 * ReceiptId are set only by the longer constructor.
 */
using System.Collections.Generic;

namespace Terminal.Providers.Hardware.Printer
{
    public class PrintingFields
    {
        public List<string> FooterLines { get; set; }
        public List<string> HeaderLines { get; set; }
        public string Cid;
        public string Term_id;
        public string AccNUm;
        public double AllAmount;
        public double Amount;
        public string Footer;
        public string Header;
        public string OpSosINN;
        public string OpSoSName;
        public string Par1;
        public string Par2;
        public string PhoneNum;
        public string ReceiptId;

        public PrintingFields(string aOpSoSName, string aPhoneNum, double aAllAmount, double aAmount, string aAccNUm, 
                              string aCid, string aOpSosINN)
        {
            Footer = string.Empty;
            Header = string.Empty;
            Par1 = string.Empty;
            Par2 = string.Empty;
            OpSoSName = aOpSoSName;
            PhoneNum = aPhoneNum;
            AllAmount = aAllAmount;
            Amount = aAmount;
            AccNUm = aAccNUm;
            Cid = aCid;
            OpSosINN = aOpSosINN;
        }

        /// <summary>
        /// Runs the shorter constructor first, then replaces the empty Header and Footer and sets
        /// Term_id and ReceiptId; Par1 and Par2 stay empty.
        /// </summary>
        public PrintingFields(string aOpSoSName, string aPhoneNum, double aAllAmount, double aAmount, string aAccNUm,
                              string aCid, string aOpSosINN, string aHeader, string aFooter, string aTermId, string aReceiptId)
            : this(aOpSoSName, aPhoneNum, aAllAmount, aAmount, aAccNUm, aCid, aOpSosINN)
        {
            Header = aHeader;
            Footer = aFooter;
            Term_id = aTermId;
            ReceiptId = aReceiptId;
        }
    }
}
