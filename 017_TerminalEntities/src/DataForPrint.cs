/*
 * Binary-serializable triple of text, value and target strings.
 */
using System;

namespace Terminal.Entities
{
  [Serializable]
  public class DataForPrint
  {
    public string Text { get; set; }

    public string Value { get; set; }

    public string Target { get; set; }
  }
}
