using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Terminal.Service.Loging;

namespace Terminal.Entities
{
	 /// <summary>
	 /// Объединение платежей и выдача их пользователю как одного
	 /// </summary>
	 [Serializable]
	 public class PaymentsBundle : IPayment
	 {
		  /// <summary>
		  /// Номиналы банкнот принятые к платежу
		  /// </summary>
		  public List<MoneyNominalForPay> Nominals { get; set; }
		  /// <summary>
		  /// Желаемая сумма платежа
		  /// </summary>
		  public decimal DesiredAmount { get; set; }

		  /// <summary>
		  /// Сумма платежей с учётом комиссии (после умножения платежей начльная сумма, 
		  /// тоже изменяется согласно платежам)
		  /// </summary>
		  public decimal TotalAmount { get; set; }

		  /// <summary>
		  /// Сумма платежа
		  /// </summary>
		  public decimal PayAmount { get; set; }

		  /// <summary>
		  /// Сумма комиссии
		  /// </summary>
		  public decimal CommissionAmount { get; set; }

		  /// <summary>
		  /// Используемые комиссии
		  /// </summary>
		  public Commission[] Commissions { get; set; }

		  /// <summary>
		  /// Используемые комиссии для банковских карт
		  /// </summary>
		  public Commission[] AcquiringCommissions { get; set; }

		  /// <summary>
		  /// Наименование группы (компаний) к которой принадлежит платеж
		  /// </summary>
		  public string Name { get; set; }

		  /// <summary>
		  /// Для объединение слипа
		  /// </summary>
		  public string NameBasket { get; set; }

		  /// <summary>
		  /// Для объединения слипа
		  /// </summary>
		  public string Account { get; set; }

		  /// <summary>
		  /// Описание группы (компаний) к которой принадлежит платеж
		  /// </summary>
		  public string Description { get; set; }

		  /// <summary>
		  /// Уникальный идентификатор группы выбранных услуг
		  /// </summary>
		  public ulong GroupId { get; set; }

		  /// <summary>
		  /// Фискальные данные POS-терминала
		  /// </summary>
		  public Dictionary<string, object> POS { get; set; }

		  /// <summary>
		  /// Чек проверки
		  /// </summary>
		  public string Receipt { get; set; }

		  /// <summary>
		  /// Количество не принятых купюр
		  /// </summary>
		  public int RejectedNotes { get; set; }

		  /// <summary>
		  /// Статус проплаты
		  /// </summary>
		  public PaymentStatus Status { get; set; }

		  /// <summary>
		  /// Идентификатор записи о получаемых купюрами (в base)
		  /// </summary>
		  public ulong NotedEncashmentGuid { get; set; }

		  /// <summary>
		  /// Идентификатор записи об оплате через POS-терминал (в base)
		  /// </summary>
		  public ulong PosEncashmentGuid { get; set; }

		  /// <summary>
		  /// Время создания 
		  /// </summary>
		  public DateTime Time { get; set; }

		  /// <summary>
		  /// Время проведения платежа
		  /// </summary>
		  public DateTime Complited { get; set; }

		  /// <summary>
		  /// Список доступных платежей
		  /// </summary>
		  public PaymentReduced[] Payments { get; set; }

		  public ulong Ident { get; set; }

		  /// <summary>
		  /// Скидка в процентах
		  /// </summary>
		  public int Discount { get; set; }

		  /// <summary>
		  /// id платежа из Billing
		  /// </summary>
		  public ulong Id { get; set; }

		  public bool IsModifyPayAmount { get; set; }

		  /// <summary>
		  /// Требуется ли авторизация
		  /// </summary>
		  public bool NeedAuth { get; set; }

		  /// <summary>
		  /// Лимит на внесенную сумму до авторизации
		  /// </summary>
		  public decimal NonAuthLimit { get; set; }

		  public PaymentsBundle()
		  {
				Nominals = new List<MoneyNominalForPay>( 10 );
				Payments = Array.Empty<PaymentReduced>();
				Time = DateTime.Now;
		  }

		  /// <summary>
		  /// Тип платежа (цельный, переменный остаток)
		  /// </summary>
		  public PaymentType PaymentType
		  {
				get { return Payments.Length > 0 ? Payments[ 0 ].PaymentType : PaymentType.Simple; }
				set
				{
					 for ( short i = 0; i < Payments.Length; i++ )
						  Payments[ i ].PaymentType = value;
				}
		  }

		  /// <summary>
		  /// Builds one bundle per group that has at least two cheques found in Items. Bundled
		  /// items are removed from package.Items and package.Groups keeps only bundled groups, so
		  /// the package is changed in place. If no group has more than one cheque, the package is
		  /// left untouched and an empty array is returned.
		  /// </summary>
		  public static PaymentsBundle[] CreateFromPackage( Package6 package )
		  {
				// Any with Cheques.Length > 1 fails for an empty Groups too, so the first check
				// only short-cuts that case.
				if ( package.Groups.Length == 0 || !package.Groups.Any( x => x.Cheques.Length > 1 ) )
					 return Array.Empty<PaymentsBundle>();

				var ret = new List<PaymentsBundle>( 10 );
				var items = package.Items.ToList();
				var itog = new List<PaymentsGroup>( package.Groups.Length );

				foreach ( var group in package.Groups )
				{
					 if ( group.Cheques.Length == 1 )
						  continue;

					 // ChequeId is parsed with ulong.Parse for every item, so a non-numeric
					 // ChequeId in any item throws here. It is not limited to members of this
					 // group.
					 var addpackage = package.Items.Where( x => @group.Cheques.Contains( ulong.Parse( x.ChequeId ) ) ).ToArray();
					 if ( addpackage.Length < @group.Cheques.Length )
						  Logs.AppError.Warning( "Група {0} имеет ChequeId, которого нет в Items", @group.Name );

					 // A group with fewer than two matching items is dropped from the bundles, and
					 // its items stay in package.Items as single payments.
					 if ( addpackage.Length < 2 )
						  continue;

					 var paymentsBundle = new PaymentsBundle();
					 paymentsBundle.Payments = new PaymentReduced[ addpackage.Length ];
					 paymentsBundle.Name = @group.Name;
					 paymentsBundle.Description = @group.Description;
					 paymentsBundle.NameBasket = @group.NameBasket;
					 paymentsBundle.Account = @group.Account;
					 paymentsBundle.IsModifyPayAmount = @group.IsModifyPayAmount;

					 for ( short count = 0; count < paymentsBundle.Payments.Length; count++ )
					 {
						  var item = addpackage[ count ];
						  PaymentReduced payment = new PaymentReduced();
						  payment.AcquiringCommissions = item.AcquiringCommissions;
						  payment.ChequeId = item.ChequeId;
						  payment.Commissions = item.Commissions;
						  payment.ItemId = item.ItemId;
						  payment.PaymentSystemId = item.PaymentSystemId;
						  payment.DisplayData = item.Display;
						  payment.PrintData = item.Print;
						  payment.NeedAuth = item.Auth;

						  string val;
						  // When the display data has a "text" entry, that text goes first and the
						  // package account lines follow. Otherwise the package Account array
						  // itself is shared, not copied.
						  if ( payment.DisplayData != null && payment.DisplayData.TryGetValue( "text", out val ) )
						  {
								var requisites = new List<string>( package.Account );
								requisites.Insert( 0, val );
								payment.Requisites = requisites.ToArray();
						  }
						  else
								payment.Requisites = package.Account;

						  payment.PaymentType = Entities.PaymentType.Complex;
						  paymentsBundle.Payments[ count ] = payment;

						  // Display may be null here, as with DisplayData above. The bundle's
						  // DesiredAmount is the sum of the parsed "pay_amount" values only;
						  // items without one add 0.
						  if ( item.Display != null && item.Display.ContainsKey( "pay_amount" ) && !string.IsNullOrEmpty( item.Display[ "pay_amount" ] ) )
						  {
								// The amount is parsed with the invariant culture so "12.50" reads
								// the same on any terminal locale.
								payment.DesiredAmount = decimal.Parse( item.Display[ "pay_amount" ], NumberStyles.Float, CultureInfo.InvariantCulture );
								payment.RecomendedAmount = payment.DesiredAmount;
								paymentsBundle.DesiredAmount += payment.DesiredAmount;
						  }
						  // Removing from the copy keeps package.Items intact while the loop still
						  // reads from it.
						  items.Remove( item );
					 }

					 // The setter writes Complex into every payment. Payments is already filled at
					 // this point, so nothing is skipped.
					 paymentsBundle.PaymentType = Entities.PaymentType.Complex;
					 ret.Add( paymentsBundle );
					 itog.Add( @group );
				}

				package.Items = items.ToArray();
				package.Groups = itog.ToArray();

				return ret.ToArray();
		  }

		  /// <summary>
		  /// Spends amount across the payments in order, and amount is decreased by each payment's
		  /// share. Only the final payment receives lastPayment = true, and only when the caller
		  /// passed true. For example, with amount 150 and payments wanting 100 and 80, the first
		  /// takes 100 and the second gets the remaining 50.
		  /// </summary>
		  public bool DistributeMoney( ref decimal amount, bool emoney, ulong encashmentId, bool lastPayment = false, int discount = 0 )
		  {
				// With no money left, a bundle that still wants a positive sum reports failure. A
				// bundle with DesiredAmount 0 goes on and may distribute 0.
				if ( amount <= 0 && DesiredAmount > 0 )
					 return false;

				// Residue payments are never discounted, and Discount records the 0.
				if ( PaymentType == PaymentType.Residue )
					 discount = 0;

				bool ret = true;
				NotedEncashmentGuid = encashmentId;
				// PayAmount is rebuilt from scratch on each call, so repeated calls do not add up
				// twice.
				PayAmount = 0;

				for ( short i = 0; i < Payments.Length; i++ )
				{
					 ret = Payments[ i ].DistributeMoney( ref amount, emoney, encashmentId, lastPayment && i == Payments.Length - 1, discount );
					 PayAmount += Payments[ i ].PayAmount;
					 // The loop stops on the first failure or once the money is used up, so later
					 // payments keep their previous PayAmount.
					 if ( !ret || amount == 0 )
						  break;
				}

				Discount = discount;
				return ret;
		  }

		  /// <summary>
		  /// Получить комиссию для желаемой суммы платежа
		  /// </summary>
		  /// <returns>Комиссия</returns>
		  public decimal GetCommisionAmountForDesiredAmount( bool emoney = false )
		  {
				decimal c = 0;
				for ( short i = 0; i < Payments.Length; i++ )
				{
					 // The commission is computed from each payment's DesiredAmount, with its card
					 // commissions for emoney and its own otherwise, and 0 passed as the final argument.
					 var customCommission = CommissionsLogic.Instance.GetCommissionReverse( Payments[ i ].ItemId, Payments[ i ].DesiredAmount, Payments[ i ].Time.TimeOfDay.Ticks, Payments[ i ].PaymentType, emoney, emoney ? Payments[ i ].AcquiringCommissions : Payments[ i ].Commissions, 0 );
					 c += customCommission.CurrentAmount;
				}

				return c;
		  }

		  public Payment ConvertToPayment( PaymentsInBasket basket )
		  {
				var payment = new Payment();

				// Identity fields come from the first payment only, so Payments must not be empty
				// or this throws.
				payment.ItemId = Payments[ 0 ].ItemId;
				payment.Cheque = Payments[ 0 ].ChequeId;
				payment.NeedAuth = Payments[ 0 ].NeedAuth;
				payment.Created = Time;
				payment.Complited = Complited;
				payment.Nominals = Nominals;
				payment.PosEncashmentGuid = PosEncashmentGuid;
				payment.IncassationUid = NotedEncashmentGuid;
				payment.PaymentsBundle = this;
				payment.GroupId = GroupId;
				payment.AdditionalIdents = new List<string>( new[] { Name } );
				payment.Id = Id;

				// Summed from the payments themselves, which can differ from the bundle's own
				// DesiredAmount after changes.
				payment.DesiredAmount = Payments.Sum( x => x.DesiredAmount );
				payment.PayerIdent = basket.PayerIdent;
				payment.ConfirmCode = basket.ConfirmCode;
				payment.PayMethodAvailable = basket.PayMethodAvailable;

				return payment;
		  }

		  /// <summary>
		  /// The payments are cloned one by one, but Nominals and POS are shared with the source by
		  /// reference. GroupId, Commissions and AcquiringCommissions are not copied.
		  /// </summary>
		  public object Clone()
		  {
				var payment = new PaymentsBundle();

				payment.Description = Description;
				payment.DesiredAmount = DesiredAmount;
				payment.Discount = Discount;
				payment.Ident = Ident;
				payment.Name = Name;
				payment.NotedEncashmentGuid = NotedEncashmentGuid;
				payment.Nominals = Nominals;

				payment.Payments = new PaymentReduced[ Payments.Length ];
				payment.Id = Id;
				for ( short i = 0; i < Payments.Length; i++ )
				{
					 payment.Payments[ i ] = Payments[ i ].Clone() as PaymentReduced;
				}

				payment.POS = POS;
				payment.PosEncashmentGuid = PosEncashmentGuid;
				payment.Receipt = Receipt;
				payment.RejectedNotes = RejectedNotes;
				payment.Status = Status;
				payment.PayAmount = PayAmount;
				// This must follow the Payments copy because the setter writes into the cloned
				// payments.
				payment.PaymentType = PaymentType;
				payment.Time = Time;
				payment.Complited = Complited;

				payment.NameBasket = NameBasket;
				payment.Account = Account;
				payment.IsModifyPayAmount = IsModifyPayAmount;


				return payment;
		  }

		  /// <summary>
		  /// Сумма к зачислению и комиссия
		  /// </summary>
		  /// <param name= "emoney"> Номинал 0 (электронные деньги)? </param>
		  /// <param name= "discount"> Скидка </param>
		  /// <returns> Суммы меняются </returns>
		  public decimal[] CalculateAmount( bool emoney = false, int discount = 0 )
		  {
				// res[0] is the amount credited and res[1] is the commission, summed over all
				// payments.
				var res = new decimal[ 2 ];
				for ( short i = 0; i < Payments.Length; i++ )
				{
					 var items = Payments[ i ].CalculateAmount( emoney, discount );
					 res[ 0 ] += items[ 0 ];
					 res[ 1 ] += items[ 1 ];
				}
				return res;
		  }

		  /// <summary>
		  /// Сумма к зачислению и комиссия
		  /// </summary>
		  /// <param name= "amount"> Сумма купюр </param>
		  /// <param name= "emoney"> Номинал 0 (электронные деньги)? </param>
		  /// <param name= "discount"> Скидка </param>
		  /// <returns> Суммы меняются </returns>
		  public decimal[] CalculateAmount( ref decimal amount, bool emoney, int discount = 0 )
		  {
				// Same pair as above, but amount is consumed payment by payment. A payment that
				// returns 0/0 ends the loop early and keeps the sums gathered so far.
				var result = new decimal[ 2 ];
				if ( amount <= 0 )
					 return result;

				for ( short i = 0; i < Payments.Length; i++ )
				{
					 var product = Payments[ i ].CalculateAmount( ref amount, emoney, discount );
					 if ( product[ 0 ] == 0 && product[ 1 ] == 0 )
						  return result;
					 result[ 0 ] += product[ 0 ];
					 result[ 1 ] += product[ 1 ];
				}

				return result;
		  }
	 }
}
