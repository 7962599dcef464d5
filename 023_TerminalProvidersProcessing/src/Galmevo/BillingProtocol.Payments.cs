using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Terminal.Entities;
using Terminal.Service.Settings;

namespace Terminal.Providers.Processing.Galmevo
{
	/// <summary>
	/// Проверка реквизитов, проведение платежей, инкассации
	/// </summary>
	public partial class BillingProtocol
	{
		/// <summary>
		/// Ответ процессинга; при отсутствии связи - пустой ответ с Result = статус связи
		/// </summary>
		private T Ask<T>(object request, int timeout = DefaultTimeout) where T : BaseResponce, new()
		{
			PaymentStatus status;
			return Exchange<T>(request, out status, timeout) ?? new T() { Result = status };
		}

		/// <summary>
		/// Проверка реквизитов (Verify): заполняет платеж ответом процессинга.
		/// Нет связи - PaymentProtocolException(SocketTimeout); точка не авторизована - UnauthorizedAccessException.
		/// </summary>
		public void CheckContract(Payment payment, ulong ident, string[] checkIds, int recipientInfoId, string fundsType, string payerIdent, string confirmCode)
		{
			PaymentStatus status;
			var answer = Exchange<VerifyResponce>(new VerifyRequest(payment.ItemId, payment.AdditionalIdents, payment.IncassationUid, payment.Type, ident,
				payment.ClientIdentification, checkIds, recipientInfoId, fundsType, payerIdent, confirmCode), out status, GetTimeout(payment.ItemId, 20000));
			if (answer == null)
				throw new PaymentProtocolException("Нет связи с процессингом: " + status, PaymentStatus.SocketTimeout);
			if (status == PaymentStatus.AuthError || status == PaymentStatus.WrongSignature)
				throw new UnauthorizedAccessException("Процессинг не авторизовал точку: " + status);
			// ErrorVerify shows the server's text from the payment
			payment.AnswerMessage = answer.AnswerMessage;
			if (status == PaymentStatus.ContractNotFound || status == PaymentStatus.ContractDenyPay || status == PaymentStatus.ItemNotFound)
				throw new PaymentProtocolException(answer.AnswerMessage ?? status.ToString(), PaymentStatus.ErrorCheckIdentifierNotFound);
			if (status != PaymentStatus.ActionOk)
				throw new PaymentProtocolException(answer.AnswerMessage ?? status.ToString(), PaymentStatus.SystemError);
			payment.Status = answer.Status;
			payment.Cheque = answer.ChequeId;
			payment.AnswerMessage = answer.AnswerMessage;
			payment.PaymentSystemId = answer.PaymentSystemId;
			payment.DisplayData = answer.Display;
			payment.PrintData = answer.Print;
			payment.Commissions = answer.Commissions;
			payment.AcquiringCommissions = answer.AcquiringCommissions;
			payment.HardwareSignal = answer.HardwareSignal;
			payment.PayMethodAvailable = answer.PayMethodAvailable;
			payment.NeedAuth = answer.Auth;
			payment.NonAuthLimit = answer.NonAuthLimit;
			payment.UserPhoneNumber = answer.PayerPhone;
			if (answer.AdditionalAccounts != null)
				payment.AdditionalAccountsGet = answer.AdditionalAccounts.ToList();
			KeepVerifyExtras(answer.Notifications, answer.Game, answer.Questionnaire, answer.ChequeId);
		}

		/// <summary>
		/// Проверка пакета реквизитов (VerifyPackage)
		/// </summary>
		public Package6 CheckContractPackage(Payment payment, ulong ident, PrePaymentData[] data, int recipientInfoId, ushort count, string fundsType, string user, string token)
		{
			PaymentStatus status;
			var answer = Exchange<Package6>(new RequestPackage6(payment.ItemId, payment.AdditionalIdents.ToArray(), payment.IncassationUid, payment.Type, ident,
				payment.ClientIdentification, recipientInfoId, count, fundsType, user, token), out status, GetTimeout(payment.ItemId, 20000));
			if (answer == null)
				return new Package6() { Result = status, Status = status };
			KeepVerifyExtras(answer.Notifications, answer.Game, answer.Questionnaire, payment.Cheque);
			return answer;
		}

		public PrePaymentResponse CheckBasket(string payerIdent, string fundsType, PrePaymentData[] data)
		{
			return Ask<PrePaymentResponse>(new PrePaymentRequest(payerIdent, fundsType, data));
		}

		public PayType CheckPayType(int itemId)
		{
			return Ask<PreVerifyResponce>(new PreVerifyRequest(itemId)).PayMethodAvailable;
		}

		/// <summary>
		/// Проведение платежа (Pay). Нет связи - ConnectionRefused/SocketTimeout: платеж дослать позже.
		/// </summary>
		public Payment PayDirect(Payment payment)
		{
			PaymentStatus status;
			var answer = Exchange<PayResponce>(new PayPackage(payment.PayerIdent, payment.ConfirmCode, payment.AuthorizationTime, ulong.Parse(payment.Cheque),
				payment.AmountToCredited, payment.CommissionAmount, payment.IncassationUid, payment.PosEncashmentGuid, (ushort)payment.RejectedNotes, payment.Nominals,
				payment.Type, payment.Ident, payment.AdditionalAccounts ?? new List<AdditionalAccountSend>(), payment.POS, payment.MasterPassCardId,
				payment.EMoneyPaymentId, payment.Assistance, payment.Fraud?.ToArray()), out status, GetTimeout(payment.ItemId, 20000));
			if (answer == null)
			{
				payment.Status = status == PaymentStatus.TimeoutException ? PaymentStatus.SocketTimeout : PaymentStatus.ConnectionRefused;
				return payment;
			}
			payment.Status = status == PaymentStatus.ActionOk ? answer.Status : status;
			if (answer.PaymentId != 0)
				payment.Id = answer.PaymentId;
			if (answer.Print != null)
				payment.PrintData = answer.Print;
			payment.AcquiringStatus = answer.AcquiringStatus;
			payment.AcquiringConfirmUrl = answer.AcquiringConfirmUrl;
			payment.AcquiringTransactionId = answer.AcquiringTransactionId;
			payment.AcquiringMerchantId = answer.AcquiringMerchantId;
			payment.Complited = DateTime.Now;
			return payment;
		}

		/// <summary>
		/// Проведение корзины (PayBasket); Status корзины - Result ответа или статус связи
		/// </summary>
		public PaymentsInBasket PayBasket(PaymentsInBasket basket)
		{
			basket.Command = "PayBasket";
			basket.Login = AppConfig.Login;
			basket.Password = AppConfig.Password;
			basket.ClientKey = AppConfig.ClientKey;
			basket.Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
			PaymentStatus status;
			Exchange<PayBasketResponce>(basket, out status);
			basket.Status = status;
			return basket;
		}

		public PaymentResponce GetRemoteCheque(string pointId, string chequeId)
		{
			return Ask<PaymentResponce>(new PaymentRequest(int.Parse(pointId), ulong.Parse(chequeId)));
		}

		public FindRecipientInfoResponce FindRecipientInfo(int itemId, string detail, int recipientInfoId, int fieldOrder)
		{
			return Ask<FindRecipientInfoResponce>(new FindRecipientInfoRequest(itemId, detail, recipientInfoId, fieldOrder));
		}

		public LoadTalonResponce LoadTalon(int itemId)
		{
			return Ask<LoadTalonResponce>(new LoadTalonRequest(itemId));
		}

		public EmvTokenToPanResponce ConvertTokenToPan(ulong encashmentGuid, string token)
		{
			return Ask<EmvTokenToPanResponce>(new EmvTokenToPanRequest(encashmentGuid, token));
		}

		public bool SendAdditionalAccounts(uint cheque, AdditionalAccountSend[] accounts)
		{
			return Send(new SendAdditionalAccounts(cheque, accounts));
		}

		public bool SendPosLogs(string log, string receipt, uint cheque)
		{
			return Send(new PosLogs(log, receipt, cheque));
		}

		/// <summary>
		/// Инкассация купюр и монет: Result ответа или статус связи
		/// </summary>
		public PaymentStatus Incassation(Incassation encashment)
		{
			PaymentStatus status;
			Exchange<BaseResponce>(new EncashmentRequest(encashment), out status);
			return status;
		}

		/// <summary>
		/// Инкассация POS-терминала (с клише мерчанта по Mcc)
		/// </summary>
		public PaymentStatus PosEncashment(PosEncashment encashment)
		{
			string cliche = ApplicationConfig.Instance.PosMerchants?.FirstOrDefault(x => x.Mcc == encashment.Mcc)?.Cliche;
			PaymentStatus status;
			Exchange<BaseResponce>(new PosEncashmentRequest(encashment, cliche), out status);
			return status;
		}

		/// <summary>
		/// Баланс дилера и время сервера; null - нет связи (VerifyBalance тогда ничего не проверяет)
		/// </summary>
		public Balance CheckBallance()
		{
			PaymentStatus status;
			return Exchange<Balance>(new BaseRequest("Balance"), out status);
		}

		/// <summary>
		/// Статус платежа через MasterPass: данные эквайринга в платеж
		/// </summary>
		public void MasterPassCheck(Payment payment)
		{
			var answer = Ask<CheckResponse>(new MasterPassCheckRequest(int.Parse(payment.Cheque)));
			if (answer.Result != PaymentStatus.ActionOk)
				return;
			payment.AcquiringStatus = answer.AcquiringStatus;
			payment.AcquiringConfirmUrl = answer.AcquiringConfirmUrl;
			payment.AcquiringTransactionId = answer.AcquiringTransactionId;
			payment.AcquiringMerchantId = answer.AcquiringMerchantId;
		}

		/// <summary>
		/// Операция с электронными деньгами (EMoneyDebit): operation - EMoneyTransactionType,
		/// wait - пауза перед запросом статуса, мс; timeout - таймаут запроса, мс
		/// </summary>
		public ElectronicMoneyResponse EMoneyTransaction(int operation, int wait, int timeout, long account, Dictionary<uint, float> payAmount, int eMoneyPaymentId = 0, string confirmationCode = null)
		{
			if (wait > 0)
				Thread.Sleep(wait);
			return Ask<ElectronicMoneyResponse>(new ElectronicMoneyRequest(account, payAmount, confirmationCode, eMoneyPaymentId), timeout);
		}
	}
}
