using System.Drawing.Imaging;
using Terminal.Entities;

namespace Terminal.Mediator
{
    /// <summary>
    /// Holds the dot size and margin for the receipt code; both getters are private, so callers can
    /// set these values but only this class can read them back.
    /// </summary>
    public class DataMatrixCreator
    {
        /// <summary>
        /// Встановлення розміру одного поля Data Matrix у пікселях.
        /// </summary>
        public int DotSize { private get; set; }
        /// <summary>
        /// Margin around the code, write-only from outside like DotSize; no range is checked, so
        /// zero or negative values are accepted as given.
        /// </summary>
        public int Margin { private get; set; }

        /// <summary>
        /// Створення закодованої строки Data Matrix для друку на чеку.
        /// </summary>
        /// <param name="edrpou">ЄДРПО.</param>
        /// <param name="terminal">Номер касового апарату.</param>
        /// <param name="bankCheckingAccount">Номер розрахункового рахунку в банку.</param>
        /// <param name="incassation">Інкасація.</param>
        /// <param name="numberPC">Номер ПК обліку.</param>
        /// <param name="cko">ЦКО.</param>
        /// <returns>Закодовані дані для Data Matrix.</returns>
        internal string CreatorEncodedStringDataMatrix(string edrpou, uint terminal, string bankCheckingAccount, Incassation incassation, string numberPC = "", string cko = "")
        {
            var result = string.Empty;

            return result;
        }
    }
}
