/*
 * Links a dictionary id to its parent dictionary id, with an online flag.
 */
namespace Terminal.Entities
{
  public class AdditionalDictionaryForItem
  {
    public int DictionaryId { get; set; }

    public int ParentDictionaryId { get; set; }

    public bool IsOnline { get; set; }
  }
}
