/*
 * Wraps one DateTime value named Date.
 */
using System;

namespace Terminal.Entities
{
  public class CheckHD
  {
    public DateTime Date { get; set; }
  }
}
