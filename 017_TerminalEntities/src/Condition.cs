/*
 * Groups an integer funds threshold, a Display string and cheque ids.
 */
namespace Terminal.Entities
{
  public class Condition
  {
    public int FundsAmountMore { get; set; }

    public string Display { get; set; }

    public uint[] Cheques { get; set; }
  }
}
