/*
 * Static shared state for the payment UI. It holds the selected item, the current payment, the
 * payment logic, the queue of pending hardware tasks and the latest check answer.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Terminal.Entities;
using Terminal.Logic.Payments;
using Terminal.Providers.Processing;
using Terminal.Service.Loging;

namespace Terminal.Payment.UI
{
	public static class PaymentProvider
	{
		static PaymentProvider()
		{
			QueueHardwareTask = new Queue<HardwareTask>();
		}

		private static Item _item;
		public static Item Item
		{
			get { return _item; }
			set
			{
				_item = value;
				// Setting a non-null item also fills its language data. Null is stored without
				// that step.
				if (_item != null) Commons.FillLanguagesForItem(_item);
			}
		}

		private static Entities.Payment _payment;
		public static Entities.Payment CurrentPayment
		{
			get => _payment;
			set
			{
				// Only a debug log with a stack trace, written when an empty payment is replaced
				// by one with money. The value is always assigned.
				if (_payment != null && _payment.Nominals.Count == 0 && value != null && value.Nominals.Count > 0)
				{
					Logs.Payments.Debug("Пустому платежу назначается платеж с деньгами {0}, StackTrace {1}", JsonConvert.SerializeObject(value), System.Environment.StackTrace);
				}

				_payment = value;
			}
		}

		internal static PaymentLogic PaymentLogic { get; set; }

		/// <summary>
		/// Filled by the OnTaskForHardware handler in Monogame.
		/// </summary>
		internal static Queue<HardwareTask> QueueHardwareTask { get; set; }

		internal static CheckIdentAgregateAnswer CheckAnswer;
	}
}
