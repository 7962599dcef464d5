/*
 * Serializable pair of a generated payment id and a decimal amount.
 */
using System;

namespace Terminal.Entities
{
  [Serializable]
  public class MoneyPlus
  {
    public ulong PaymentIdGen { get; set; }

    public Decimal Amount { get; set; }
  }
}
