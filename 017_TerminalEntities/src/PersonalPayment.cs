/*
 * Binary-serializable payment record: id, item id and name, and requisite strings.
 */
using System;

namespace Terminal.Entities
{
  [Serializable]
  public class PersonalPayment
  {
    public int Id { get; set; }

    public ushort ItemId { get; set; }

    public string ItemName { get; set; }

    public string[] Requisites { get; set; }
  }
}
