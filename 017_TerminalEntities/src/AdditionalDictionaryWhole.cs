/*
 * Carries a dictionary result: status, minutes count, selected parent key, records, display method
 * and hash, plus the same ids and flag as AdditionalDictionaryForItem.
 */
namespace Terminal.Entities
{
  public class AdditionalDictionaryWhole
  {
    public PaymentStatus Result { get; set; }

    public uint MinutesCount { get; set; }

    public string SelectedParentKey { get; set; }

    public DictionaryRecord[] Fields { get; set; }

    public byte DisplayMethod { get; set; }

    public string Hash { get; set; }

    public int DictionaryId { get; set; }

    public int ParentDictionaryId { get; set; }

    public bool IsOnline { get; set; }
  }
}
