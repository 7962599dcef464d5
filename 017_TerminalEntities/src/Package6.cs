/*
 * Response package carrying result and status codes, account lines, text, available payment
 * methods, the partial payments, encashment status, questionnaire, payment groups, notifications,
 * extra accounts, game data and authorization flags. CalculateCountPaymentBlocks caps pay amounts
 * and counts how many blocks the payments form when grouped payments share one block.
 */
using Terminal.Service.Loging;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Terminal.Entities
{
	public class Package6
	{
        public PaymentStatus Result { get; set; }
		public PaymentStatus Status { get; set; }
		public string[] Account { get; set; }
		public string Text { get; set; } //Используем не только для описания магазина. Если доступен только наличный способ оплаты, то сюда будет записан это диагноз.
		public PayType PayMethodAvailable { get; set; }
		public PartialPayment[] Items { get; set; }
		public byte EncashmentStatus { get; set; }
		public QuestionnaireRequest[] Questionnaire { get; set; }
		public PaymentsGroup[] Groups { get; set; }
		public Notification[] Notifications { get; set; }
		public string AnswerMessage { get; set; }
		public AdditionalAccount[] AdditionalAccounts { get; set; }
		public GameData Game { get; set; }
		public bool Auth { get; set; }                                  //Если true - необходимо запросить авторизацию клиента. 
		public decimal NonAuthLimit { get; set; }

		/// <summary>
		/// Each block is either a whole group or a payment in no group. This changes Items and
		/// Groups in place, so calling it again sees the capped amounts and reduced groups.
		/// </summary>
		public int CalculateCountPaymentBlocks()
		{
			for (ushort i = 0; i < Items.Length; i++)
			{
				if (Items[i].Display.ContainsKey("pay_amount") && !string.IsNullOrEmpty(Items[i].Display["pay_amount"]))
				{
					// Compared with invariant culture, so "150.50" against a MaxPayAmount of "100"
					// replaces pay_amount with "100".
					if (Items[i].Display.ContainsKey("MaxPayAmount") && decimal.Parse(Items[i].Display["pay_amount"], CultureInfo.InvariantCulture) > decimal.Parse(Items[i].Display["MaxPayAmount"], CultureInfo.InvariantCulture))
						Items[i].Display["pay_amount"] = Items[i].Display["MaxPayAmount"];
				}
			}

			// With no groups, each payment is its own block.
			if (Groups.Length == 0)
				return Items.Length;

			var left = new List<PartialPayment>(Items);
			var groups = new List<PaymentsGroup>(Groups);

			for (ushort j = 0; j < groups.Count; j++)
			{
				for (ushort i = 0; i < left.Count; i++)
				{
					// ChequeId must parse as ulong to be matched against a group's cheques.
					if (groups[j].Cheques.Contains(ulong.Parse(left[i].ChequeId)))
					{
						bool groupRemoved = false;
						if (!left[i].Display.ContainsKey("pay_amount"))
						{
							Logs.Payments.Error("Удаляем группу {0} из-за отсутствия pay_amount в одном из платежей");
							groups.RemoveAt(j--);
							groupRemoved = true;
						}
						// A matched payment leaves the list, so it isn't counted again on its own.
						// When its group was dropped for a missing pay_amount, the scan of that
						// group stops and that group's remaining payments stay as single blocks.
						left.RemoveAt(i--);
						if (left.Count == 0 || groupRemoved)
                            break;
					}
				}
			}

			Groups = groups.ToArray();

			// For example, four payments with cheques 1 to 4 and one group holding 1 and 2 leave
			// payments 3 and 4, giving 2 + 1 = 3.
			return left.Count + Groups.Length;
		}
	}
}
