/*
 * Dictionary entry with key, parent key and localized values.
 */
using System;

namespace Terminal.Entities
{
  public class DictionaryRecord
  {
    public string Key { get; set; }

    public string ParentDictionaryKey { get; set; }

    public Localization[] Values { get; set; }

    public int MinIndexOf(string keyWord, out string key)
    {
      key = null;
      // With no match before position 1000, 1000 comes back and key stays null. On ties the first
      // value is kept: "ab" in ["ab","abc"] gives 0, key "ab".
      int minIndex = 1000;
      for (int index = 0; index < this.Values.Length; ++index)
      {
        int startIndex = this.Values[index].Value.IndexOf(keyWord, StringComparison.InvariantCultureIgnoreCase);
        if (startIndex >= 0 && startIndex < minIndex)
        {
          minIndex = startIndex;
          key = this.Values[index].Value;
        }
      }
      return minIndex;
    }
  }
}
