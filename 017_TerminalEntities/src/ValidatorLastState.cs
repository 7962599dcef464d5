/*
 * Pairs a last EventType with the DateTime of that status.
 */
using System;

namespace Terminal.Entities
{
  public class ValidatorLastState
  {
    public DateTime TimeLastStatus { get; set; }

    public EventType LastState { get; set; }
  }
}
