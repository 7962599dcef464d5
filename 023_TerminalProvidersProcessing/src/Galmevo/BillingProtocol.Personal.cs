/*
 * Sends personal cabinet, payer identification, cashier, support and reporting requests through
 * the same Exchange. Results come back in one of three shapes. A response object carries the
 * network status in Result when there is no reply. Send gives a bool that is true only for an
 * ActionOk answer. Other methods return a bare PaymentStatus. CashierAuth is the one method here
 * that throws on refusal, and GetDiiaLink writes the static DiiaId that the rest of the class
 * shares.
 */
using GameWcfService;
using Newtonsoft.Json;
using Terminal.Entities;

namespace Terminal.Providers.Processing.Galmevo
{
	/// <summary>
	/// Личный кабинет, идентификация плательщика, кассир, служебные отправки
	/// </summary>
	public partial class BillingProtocol
	{
		public PersonalPaymentPackage LoadPersonalPayments(ulong session, string password)
		{
			PaymentStatus status;
			return Exchange<PersonalPaymentPackage>(new PersonalPaymentsRequest(session, password, 0), out status) ?? new PersonalPaymentPackage() { Result = status };
		}

		public PreAuthResult GetPreAuthResult(ulong number)
		{
			PaymentStatus status;
			return Exchange<PreAuthResult>(new PersonalPreAuthRequest(number), out status) ?? new PreAuthResult() { Result = status };
		}

		public bool SendSmsForAuth(ulong session)
		{
			return Send(new PreAuthSMS(session));
		}

		public PayerIdentConfirmResponce GetPayerConfirmCode(string phone, int authType, string[] chequeIds)
		{
			return Ask<PayerIdentConfirmResponce>(new PayerIdentConfirmRequest(phone, authType, chequeIds));
		}

		public bool RemovePayments(int[] requisites)
		{
			return Send(new DeletePersonalPaymentsRequest(requisites));
		}

		public bool AddPayment(string cheque, ulong ident)
		{
			// A non-numeric cheque makes int.Parse throw before anything is sent.
			return Send(new AddMyPaymentRequest(int.Parse(cheque), ident));
		}

		public bool SetPersonEmail(string email, ulong ident)
		{
			return Send(new SavePersonProfile(email, ident));
		}

		public MasterPassResponce GetMasterPassCards(ulong session, string code)
		{
			return Ask<MasterPassResponce>(new LinkMasterPassWallet(session, code));
		}

		public MonoPushIdentificationResponce GetMonoPushStatus(string cheque)
		{
			return Ask<MonoPushIdentificationResponce>(new MonoPushIdentificationRequest(cheque));
		}

		/// <summary>
		/// Ссылка на идентификацию в Дії; запоминает DiiaId
		/// </summary>
		public DiiaLink GetDiiaLink(uint[] chequeIds)
		{
			PaymentStatus status;
			var answer = Exchange<DiiaLink>(new DiiaRequest(chequeIds), out status) ?? new DiiaLink() { Result = status };
			// DiiaId is overwritten even without a connection, with whatever an empty DiiaLink
			// holds.
			DiiaId = answer.DiiaId;
			return answer;
		}

		public DiiaStatus GetDiiaStatus(ulong diiaId)
		{
			PaymentStatus status;
			return Exchange<DiiaStatus>(new DiiaRequest(diiaId), out status) ?? new DiiaStatus() { Result = status };
		}

		/// <summary>
		/// Авторизация кассира; отказ или нет связи - исключение с кодом причины
		/// </summary>
		public User CashierAuth(User user)
		{
			PaymentStatus status;
			var answer = Exchange<User>(new AuthRequest(user.Login, user.Password), out status);
			// SendIncass и Administrator разбирают отказ по тексту исключения
			if (answer == null)
				throw new System.Exception("connectFailured");
			// A non-ActionOk Result wins over ResultAuth. For example, Result AuthError with
			// ResultAuth ActionOk still throws authError. The user comes back only when both are
			// ActionOk.
			switch (status == PaymentStatus.ActionOk ? answer.ResultAuth : status)
			{
				case PaymentStatus.ActionOk: break;
				case PaymentStatus.AuthError: case PaymentStatus.UserAuthError: throw new System.Exception("authError");
				case PaymentStatus.AccessDeniedForCashierAuth: throw new System.Exception("permissionDenied");
				case PaymentStatus.InvalidArgument: case PaymentStatus.MissingArgument: throw new System.Exception("invalid argument");
				case PaymentStatus.InternalError: case PaymentStatus.DataBaseError: throw new System.Exception("problemWithServer");
				default: throw new System.Exception("unknownProblemm");
			}
			// The credentials from the request are copied onto the returned user, since the answer
			// object is built from the reply.
			answer.Login = user.Login;
			answer.Password = user.Password;
			return answer;
		}

		public IncassationFromBilling GetIncassFromBilling(Incassation encashment, long cashierId)
		{
			PaymentStatus status;
			return Exchange<IncassationFromBilling>(new EncashmentApprovalRequest(cashierId, encashment.Uid, encashment), out status)
				?? new IncassationFromBilling() { Result = status };
		}

		/// <summary>
		/// null - нет связи или ошибка процессинга
		/// </summary>
		public SupportMessage[] GetSupportMessages(long cashierId)
		{
			PaymentStatus status;
			var answer = Exchange<SupportMessagePackage>(new EncashmentMessagesRequest(cashierId), out status);
			// A reply whose Result is not ActionOk is treated the same as no connection.
			return answer != null && status == PaymentStatus.ActionOk ? answer.Messages : null;
		}

		public bool ChangeStatusSupportMessage(ulong messageId, long cashierId)
		{
			return Send(new StatusEncashmentMessageRequest(messageId, cashierId));
		}

		public OtherEncashmentsResponce GetOtherEncashments(uint requestId)
		{
			return Ask<OtherEncashmentsResponce>(new OtherEncashmentsRequest(requestId));
		}

		public bool SendTechnicsActions(TechnicsActionsPackage package)
		{
			// A string goes through Exchange unchanged via ToString. Its Command field is read
			// back and names the call in logs.
			return Send(JsonConvert.SerializeObject(package));
		}

		/// <summary>
		/// Письмо через процессинг: нет связи - ERR_TRANSPORT, отказ процессинга - ERR_REMOTE
		/// </summary>
		public PaymentStatus SendEmail(string to, string subject, string text)
		{
			PaymentStatus status;
			// ERR_TRANSPORT and ERR_REMOTE replace the actual network or processing status, so the
			// exact cause is not returned.
			if (Exchange<BaseResponce>(new MailPackage(to, subject, text, null), out status) == null)
				return PaymentStatus.ERR_TRANSPORT;
			return status == PaymentStatus.ActionOk ? status : PaymentStatus.ERR_REMOTE;
		}

		/// <summary>
		/// json - готовый BugReport
		/// </summary>
		public bool SendBugReport(string json)
		{
			return Send(json);
		}

		public bool SendQuestionnaireResult(QuestionnaireResponce[] results)
		{
			return Send(new QuestionnaireResultRequest(results));
		}

		/// <summary>
		/// Результат игры; нет связи - ответ с Result = статус связи
		/// </summary>
		public GameResultResponce SendGameResult(uint[] cheques, int status, int score, int gameTime, GameCurrency[] currencies)
		{
			PaymentStatus result;
			// The game's int status is a separate argument from the out result. On no connection,
			// the PaymentStatus is cast to fit the response's int Result.
			return Exchange<GameResultResponce>(new GameResultRequest(cheques, status, score, currencies, gameTime), out result)
				?? new GameResultResponce() { Result = (int)result };
		}

		public PaymentStatus UploadWizzardDecline(string type, string description)
		{
			PaymentStatus status;
			Exchange<BaseResponce>(new UploadTrouble(type, description), out status);
			return status;
		}

		/// <summary>
		/// json - готовая статистика показов рекламы
		/// </summary>
		public PaymentStatus SendStatisticsAdvertising(string json)
		{
			PaymentStatus status;
			// The JSON is posted as given, and the answer body is ignored.
			Exchange<BaseResponce>(json, out status);
			return status;
		}
	}
}
