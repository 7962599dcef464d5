/*
 * Tracks one encashment: per-denomination counts of notes and coins in Nominals, plus closing
 * time, period bounds, uid, status, cashier and result. The constructor leaves Nominals empty.
 * After deserialization, the OnDeserialized hook adds any missing standard denomination, so
 * AddBanknote and IsEquals, which look entries up with First, find a slot. Totals are summed on
 * demand over the list, as Count or as Count times Nominal, optionally filtered by money type.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Terminal.Entities
{
    /// <summary>
    /// Инкасация
    /// </summary>
    [Serializable]
    public class Incassation
    {
        /// <summary>
        /// Nothing in this class reads or writes the numbered counters; the totals, AddBanknote and
        /// IsEquals work only on Nominals.
        /// </summary>
        [Obsolete("Nominal1 is deprecated, please use Nominals instead.")]
        public short Nominal1 { get; set; }
        
        [Obsolete("Nominal2 is deprecated, please use Nominals instead.")]
        public short Nominal2 { get; set; }
        
        [Obsolete("Nominal3 is deprecated, please use Nominals instead.")]
        public short Nominal3 { get; set; }
        
        [Obsolete("Nominal4 is deprecated, please use Nominals instead.")]
        public short Nominal4 { get; set; }
        
        [Obsolete("Nominal5 is deprecated, please use Nominals instead.")]
        public short Nominal5 { get; set; }
        
        [Obsolete("Nominal6 is deprecated, please use Nominals instead.")]
        public short Nominal6 { get; set; }
        
        [Obsolete("Nominal7 is deprecated, please use Nominals instead.")]
        public short Nominal7 { get; set; }
        
        [Obsolete("Nominal8 is deprecated, please use Nominals instead.")]
        public short Nominal8 { get; set; }
        
        [Obsolete("Nominal9 is deprecated, please use Nominals instead.")]
        public short Nominal9 { get; set; }
        
        [Obsolete("Nominal10 is deprecated, please use Nominals instead.")]
        public short Nominal10 { get; set; }

        /// <summary>
        /// Each entry is one denomination of one money type. Lookups match on both Nominal and
        /// Type, so a 1 coin and a 1 note are separate entries.
        /// </summary>
        public List<MoneyNominalForEncashment> Nominals { get; set; }

        public DateTime TimeClosing { get; set; }
        public DateTime From { get; set; }
        public DateTime To { get; set; }

        public ulong Uid { get; set; }

        public IncassationStatus Status { get; set; }

        public long CashierId { get; set; }

        public PaymentStatus Result { get; set; }

        /// <summary>
        /// The capacity of 16 matches the sixteen denominations Deserialized can add: six coins and
        /// ten notes. The list itself starts empty, so AddBanknote on a freshly built instance
        /// throws until entries exist.
        /// </summary>
        public Incassation()
        {
            this.Nominals = new List<MoneyNominalForEncashment>(16);
        }

        /// <summary>
        /// Runs after deserialization and appends each standard denomination that is absent, with
        /// Count 0, leaving existing entries and their counts as they are. Decimal equality ignores
        /// scale, so a stored 1.0 coin matches the 1 check. For example, a list holding only a 100
        /// note with Count 7 ends with 16 entries, and the 100 note is still at 7.
        /// </summary>
        [OnDeserialized]
        public void Deserialized(StreamingContext context)
        {
            if (Nominals.FirstOrDefault(x => x.Nominal == 0.1M && x.Type == MoneyType.Coin) == null)
                Nominals.Add(new MoneyNominalForEncashment(0.1M, MoneyType.Coin));

            if (Nominals.FirstOrDefault(x => x.Nominal == 0.5M && x.Type == MoneyType.Coin) == null)
                Nominals.Add(new MoneyNominalForEncashment(0.5M, MoneyType.Coin));

            if (Nominals.FirstOrDefault(x => x.Nominal == 1 && x.Type == MoneyType.Coin) == null)
                Nominals.Add(new MoneyNominalForEncashment(1, MoneyType.Coin));

            if (Nominals.FirstOrDefault(x => x.Nominal == 2 && x.Type == MoneyType.Coin) == null)
                Nominals.Add(new MoneyNominalForEncashment(2, MoneyType.Coin));

            if (Nominals.FirstOrDefault(x => x.Nominal == 5 && x.Type == MoneyType.Coin) == null)
                Nominals.Add(new MoneyNominalForEncashment(5, MoneyType.Coin));

            if (Nominals.FirstOrDefault(x => x.Nominal == 10 && x.Type == MoneyType.Coin) == null)
                Nominals.Add(new MoneyNominalForEncashment(10, MoneyType.Coin));

            if (Nominals.FirstOrDefault(x => x.Nominal == 1 && x.Type == MoneyType.Note) == null)
                Nominals.Add(new MoneyNominalForEncashment(1, MoneyType.Note));

            if (Nominals.FirstOrDefault(x => x.Nominal == 2 && x.Type == MoneyType.Note) == null)
                Nominals.Add(new MoneyNominalForEncashment(2, MoneyType.Note));

            if (Nominals.FirstOrDefault(x => x.Nominal == 5 && x.Type == MoneyType.Note) == null)
                Nominals.Add(new MoneyNominalForEncashment(5, MoneyType.Note));

            if (Nominals.FirstOrDefault(x => x.Nominal == 10 && x.Type == MoneyType.Note) == null)
                Nominals.Add(new MoneyNominalForEncashment(10, MoneyType.Note));

            if (Nominals.FirstOrDefault(x => x.Nominal == 20 && x.Type == MoneyType.Note) == null)
                Nominals.Add(new MoneyNominalForEncashment(20, MoneyType.Note));

            if (Nominals.FirstOrDefault(x => x.Nominal == 50 && x.Type == MoneyType.Note) == null)
                Nominals.Add(new MoneyNominalForEncashment(50, MoneyType.Note));

            if (Nominals.FirstOrDefault(x => x.Nominal == 100 && x.Type == MoneyType.Note) == null)
                Nominals.Add(new MoneyNominalForEncashment(100, MoneyType.Note));

            if (Nominals.FirstOrDefault(x => x.Nominal == 200 && x.Type == MoneyType.Note) == null)
                Nominals.Add(new MoneyNominalForEncashment(200, MoneyType.Note));

            if (Nominals.FirstOrDefault(x => x.Nominal == 500 && x.Type == MoneyType.Note) == null)
                Nominals.Add(new MoneyNominalForEncashment(500, MoneyType.Note));

            if (Nominals.FirstOrDefault(x => x.Nominal == 1000 && x.Type == MoneyType.Note) == null)
                Nominals.Add(new MoneyNominalForEncashment(1000, MoneyType.Note));
        }

        /// <summary>
        /// Increments the slot matching both type and nominal. First throws
        /// InvalidOperationException when no slot matches, such as for a 5000 note. Count is a
        /// ushort, so in an unchecked context 65535 becomes 0.
        /// </summary>
        public void AddBanknote(decimal nominal, MoneyType type)
        {
             Nominals.First(x => x.Type == type && x.Nominal == nominal).Count++;
        }

        /// <summary>
        /// Sums Count over note entries into an int. For example, three 100 notes and two 50 notes
        /// give 5.
        /// </summary>
        public int GetTotalCountNotes()
        {
            var notes = Nominals.Where(x => x.Type == MoneyType.Note);

            var result = 0;
            foreach (var note in notes)
            {
                result += note.Count;
            }

            return result;
        }

        /// <summary>
        /// Works like the note count but for coins. For example, four 0.5 coins and one 10 coin
        /// give 5.
        /// </summary>
        public int GetTotalCountCoins()
        {
            var notes = Nominals.Where(x => x.Type == MoneyType.Coin);

            var result = 0;
            foreach (var note in notes)
            {
                result += note.Count;
            }

            return result;
        }

        /// <summary>
        /// Counts every entry regardless of type, so the result equals the note count plus the coin
        /// count.
        /// </summary>
        public int GetTotalCount()
        {
            var result = 0;
            foreach (var nominal in Nominals)
            {
                result += nominal.Count;
            }
            return result;
        }

        /// <summary>
        /// Multiplies Count by Nominal for each note entry. For example, 3 × 100 + 2 × 50 gives
        /// 400.
        /// </summary>
        public decimal GetTotalAmountNotes()
        {
            var notes = Nominals.Where(x => x.Type == MoneyType.Note);

            var result = 0M;
            foreach (var note in notes)
            {
                result += note.Count * note.Nominal;
            }

            return result;
        }

        /// <summary>
        /// Computes the coin amount the same way. For example, 4 × 0.5 + 1 × 10 gives 12.0, and
        /// decimal keeps the fractional coins exact.
        /// </summary>
        public decimal GetTotalAmountCoins()
        {
            var notes = Nominals.Where(x => x.Type == MoneyType.Coin);

            var result = 0M;
            foreach (var note in notes)
            {
                result += note.Count * note.Nominal;
            }

            return result;
        }

        /// <summary>
        /// Sums the amount over all entries, which equals the note amount plus the coin amount. An
        /// empty list gives 0.
        /// </summary>
        public decimal GetTotalAmount()
        {
            var result = 0M;
            foreach (var nominal in Nominals)
            {
                result += nominal.Count * nominal.Nominal;
            }
            return result;
        }

        /// <summary>
        /// Сверить показания
        /// </summary>
        /// <param name="nominals"></param>
        /// <returns>True если данные совпали</returns>
        public bool IsEquals(List<MoneyNominalForEncashment> nominals)
        {
            // A null list never matches.
            if (nominals == null)
                return false;

            // Only this instance's entries are checked: each must find an entry of the same type
            // and nominal in the argument, with an equal Count. Extra entries in the argument are
            // ignored. A missing one makes First throw InvalidOperationException. An empty
            // Nominals returns true.
            foreach (var nominal in Nominals)
            {
                if (nominal.Count !=
                    nominals.First(x => x.Type == nominal.Type && x.Nominal == nominal.Nominal).Count)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// One denomination slot: its value, coin or note, and how many were counted.
        /// </summary>
        public class MoneyNominalForEncashment
        {
            /// <summary>
            /// Номинал
            /// </summary>
            public Decimal Nominal { get; set; }

            /// <summary>
            /// Тип купюры 
            /// 
            /// 0 - монета
            /// 1 - бумажная купюра
            /// </summary>
            public MoneyType Type { get; set; }

            /// <summary>
            /// Количество (в инкасации)
            /// </summary>
            public ushort Count { get; set; }

            /// <summary>
            /// Count starts at 0 and is raised by AddBanknote.
            /// </summary>
            public MoneyNominalForEncashment(decimal nominal, MoneyType type)
            {
                Nominal = nominal;
                Type    = type;
            }
        }
    }

    /// <summary>
    /// Billing-side view of an encashment: status, processing id and the counted nominals as an
    /// array of the same slot type.
    /// </summary>
    public class IncassationFromBilling
    {
        /// <summary>
        /// Результат выполнения прлатежа 
        /// </summary>
        public PaymentStatus Result { get; set; }

        /// <summary>
        /// Идентификатор инкассации в процессинге
        /// </summary>
        public ulong EncashmentId { get; set; }

        /// <summary>
        /// Данные по инкассации
        /// </summary>
        public Incassation.MoneyNominalForEncashment[] Nominals { get; set; }
    }
}
