/*
 * Collects payments awaiting processing from two storage sources into one array, and stores a free
 * banknote linked to the latest encashment record, both through the shared TotalStorage.Instance.
 */
using System.Collections.Generic;
using System.Linq;
using Terminal.Entities;
using Terminal.Providers.Storage;
using Terminal.Service.Loging;

namespace Terminal.Logic.LifeCycle
{
	public class CheckStrongIncass
	{
		/// <summary> Загружает платежи, ожидающие проведения платежей </summary>
		public Payment[] GetWaitingPayments()
		{
			List<Payment> payments = new List<Payment>();

			// Ungrouped payments are added first, so they come before grouped ones in the result.
			var basketlessPayments = TotalStorage.Instance.PaymentsData.Load();
			if (basketlessPayments.Count() > 0)
				payments.AddRange(basketlessPayments);

			var paymentsData = TotalStorage.Instance.PaymentsGroupData.Load();
			foreach (var ppb in paymentsData)
			{
				// Each grouped entry is converted with its parent group, flattening groups into
				// single payments.
				foreach (var pi in ppb.Payments) payments.Add(pi.ConvertToPayment(ppb));
			}

			return payments.ToArray();
		}
		/// <summary>Сохраняет свободную банкноту</summary>
		public void StoreFreeBanknote(decimal nominal, MoneyType moneyType)
		{
			var last_incass = TotalStorage.Instance.MoneyEncashmentData.GetLast();
			// The banknote is tied to the latest encashment through that record's Uid.
			FreeBanknote FB = new FreeBanknote(nominal, moneyType, last_incass.Uid);
			TotalStorage.Instance.FreeBanknote.Store(FB);
		}
	}
}
