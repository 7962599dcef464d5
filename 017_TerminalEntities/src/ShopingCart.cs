/*
 * Binary-serializable package with an order id, a name and its partial payments.
 */
using System;

namespace Terminal.Entities
{
  [Serializable]
  public class ShopingCart
  {
    public ulong PackageOrderId { get; set; }

    public string PackageName { get; set; }

    public PartialPayment[] Payments { get; set; }
  }
}
