/*
 * Describes the currency the terminal accepts: one face-value list for banknotes and one for
 * coins, flattened into CurrencyItem entries with banknotes first. CreateUAH is the only factory;
 * it uses banknotes 1, 2, 5, 20, 50, 100, 200, 500 and no coins. CurrentCurrencyInfo lazily
 * creates and keeps that instance, and BillValidator.Init checks a device's currency against it.
 * CurrencyItem gives value equality over currency, form and amount.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Terminal.Providers.Hardware.BillValidator;

namespace Terminal.Providers.Hardware.BillValidator
{
    [Serializable()]
    public class CurrencyInfo
    {
        private readonly Currency _currency;

        private static CurrencyInfo _currentCurrencyInfo;
        private readonly int[] _faceValuesBankNote;
        private readonly int[] _faceValuesCoin;
        private readonly List<CurrencyItem> _items;

        private CurrencyInfo(Currency currency, int[] faceValuesBankNoteBankNote)
            : this(currency, faceValuesBankNoteBankNote, new int[0])
        { }

        private CurrencyInfo(Currency currency, int[] faceValuesBankNoteBankNote, int[] faceValuesCoin)
        {
            _currency = currency;
            _faceValuesBankNote = faceValuesBankNoteBankNote;
            _faceValuesCoin = faceValuesCoin;

            // The capacity is the total count; for UAH, 8 banknotes plus 0 coins gives 8 items.
            _items = new List<CurrencyItem>(faceValuesBankNoteBankNote.Length + faceValuesCoin.Length);
            _items.AddRange(faceValuesBankNoteBankNote.Select(banknote => new CurrencyItem
            {
                Currency = currency,
                FiatValue = banknote,
                Form = CurrencyForm.Banknote
            }));
            _items.AddRange(faceValuesCoin.Select(coin => new CurrencyItem
            {
                Currency = currency,
                FiatValue = coin,
                Form = CurrencyForm.Coin
            }));
        }

        public static CurrencyInfo CreateUAH()
        {
            return new CurrencyInfo(Currency.UAH, new[] { 1, 2, 5, 20, 50, 100, 200, 500 });
        }

        public IEnumerable<CurrencyItem> AvailableItems
        {
            get { return _items; }
        }

        public Currency Currency
        {
            get { return _currency; }
        }

        public static CurrencyInfo Current
        {
            get { return CurrentCurrencyInfo; }
        }

        public static CurrencyInfo CurrentCurrencyInfo
        {
            // The first access creates the UAH instance and stores it, and later calls return that
            // same object; this getter is the only place in the class that assigns the field, and
            // Current simply forwards to it.
            get { return _currentCurrencyInfo ?? (_currentCurrencyInfo = CreateUAH()); }
        }

        public int[] FaceValuesBankNote
        {
            get { return _faceValuesBankNote; }
        }

        public int[] FaceValuesCoin
        {
            get { return _faceValuesCoin; }
        }
    }

    public class CurrencyItem : IEquatable<CurrencyItem>
    {
        public Currency Currency { get; set; }

        public decimal FiatValue { get; set; }


        public CurrencyForm Form { get; set; }

        /// <summary>
        /// Items are equal when currency, form and FiatValue match; decimal comparison treats 50
        /// and 50.00 as equal.
        /// </summary>
        public bool Equals(CurrencyItem other)
        {
            if (ReferenceEquals(this, other))
                return true;

            if (other == null)
                return false;

            return Currency == other.Currency && Form == other.Form && FiatValue == other.FiatValue;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as CurrencyItem);
        }

        public override int GetHashCode()
        {
            // XOR of the three hashes; equal items always produce the same hash, as sets and
            // dictionaries require.
            return Currency.GetHashCode() ^ Form.GetHashCode() ^ FiatValue.GetHashCode();
        }


        public override string ToString()
        {
            // For example, Banknote 50.00 UAH; the decimal separator follows the current culture.
            return String.Format("{0} {1} {2}", Form, FiatValue.ToString("F2"), Currency);
        }
    }
}
