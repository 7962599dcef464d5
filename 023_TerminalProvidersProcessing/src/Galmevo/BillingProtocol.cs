using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Terminal.Entities;
using Terminal.Providers.Security;
using Terminal.Providers.Storage;
using Terminal.Service.Loging;
using Terminal.Service.Settings;

namespace Terminal.Providers.Processing.Galmevo
{
	/// <summary>
	/// Протокол обмена с процессингом: JSON-запрос (015) методом POST на адрес IP["Billing1"],
	/// ответ - JSON с числовым Result (PaymentStatus). Разбит на части по областям.
	/// </summary>
	public partial class BillingProtocol
	{
		/// <summary>
		/// Ключ адреса процессинга в ApplicationConfig.Instance.IP
		/// </summary>
		public const string BillingKey = "Billing1";

		private const int DefaultTimeout = 30000;

		private static Dictionary<long, int> _timeouts = new Dictionary<long, int>();
		private static GameData _game;

		/// <summary>
		/// Время авторизации плательщика (yyyy-MM-dd HH:mm:ss), уходит в ConfirmCodeTime платежа
		/// </summary>
		public static string AuthorizationTime { get; set; }

		/// <summary>
		/// Идентификатор последней сессии идентификации через Дію
		/// </summary>
		public static ulong DiiaId { get; set; }

		/// <summary>
		/// Оповещения из последнего ответа Verify/VerifyPackage
		/// </summary>
		public static List<Notification> Notifications { get; set; } = new List<Notification>();

		/// <summary>
		/// Последний обмен с процессингом прошёл (true) или не было связи (false)
		/// </summary>
		public static bool NetworkConnected { get; set; }

		/// <summary>
		/// Внутренняя ошибка сетевого стека (не отказ связи): подписчик перезапускает приложение
		/// </summary>
		public static event Action NetworkError;

		/// <summary>
		/// Процессинг ответил InvalidArgument: тип, сообщение, запрос, guid для отчёта об ошибке
		/// </summary>
		public static event Action<byte, string, string, uint> OnInvalidArgumentReceived;

		/// <summary>
		/// Процессинг прислал анкету к чекам
		/// </summary>
		public static event Action<QuestionnaireRequest[], long[]> OnServerRequestQuestionnaire;

		/// <summary>
		/// Игра из последнего ответа Verify/VerifyPackage
		/// </summary>
		public static GameData GetGame()
		{
			return _game;
		}

		/// <summary>
		/// Таймаут сервиса в мс (Item.Timeout в секундах), иначе defaultMs
		/// </summary>
		public static int GetTimeout(int itemId, int defaultMs)
		{
			int timeout;
			lock (_timeouts)
				return _timeouts.TryGetValue(itemId, out timeout) ? timeout : defaultMs;
		}

		/// <summary>
		/// Заполняет таймауты сервисов из загруженного справочника
		/// </summary>
		public static void SetTimeouts()
		{
			var items = ApplicationConfig.Instance.Dictionaries.Dictionary.Items ?? new Item[0];
			lock (_timeouts)
			{
				_timeouts.Clear();
				foreach (Item item in items.Where(x => x.Timeout > 0))
					_timeouts[item.Id] = item.Timeout * 1000;
			}
		}

		/// <summary>
		/// Обновляет словарь адресов по плану подключения (IP["ConnectionPlan*"]): тело ответа
		/// "шифр IV" (AES), внутри JSON Dictionary&lt;string, IP_address&gt;. Сохраняет его как WrapperIP.
		/// untilLoaded: при первом запуске (адреса процессинга ещё нет) повторяет, пока не получит план.
		/// </summary>
		public static bool UpdateConfigUrl(bool untilLoaded = true)
		{
			while (true)
			{
				var config = ApplicationConfig.Instance;
				foreach (string url in config.IP.Where(x => x.Key.StartsWith("ConnectionPlan")).Select(x => x.Value.Domain).ToArray())
				{
					try
					{
						string[] parts = HttpGet(url, "TerminalClient/3.0", 30000).Split(' ');
						if (parts.Length < 2)
							continue;
						AES.Key = "PLACEHOLDER_KEY!";
						var dictionary = JsonConvert.DeserializeObject<Dictionary<string, IP_address>>(AES.Decrypt(parts[0], parts[1]));
						foreach (var plan in config.IP.Where(x => x.Key.StartsWith("ConnectionPlan") && !dictionary.ContainsKey(x.Key)))
							dictionary.Add(plan.Key, plan.Value);
						config.IP = dictionary;
						using (var stream = new MemoryStream())
						{
							new BinaryFormatter().Serialize(stream, dictionary);
							TotalStorage.Instance.SettingsData.Store(new WrapperIP() { Body = Convert.ToBase64String(stream.ToArray()) });
						}
						Logs.Main.Info("Получен план подключения: {0}", string.Join(", ", dictionary.Keys));
						return true;
					}
					catch (Exception e)
					{
						Logs.BillingError.Warning("План подключения {0} не получен: {1}", url, e.Message);
					}
				}
				if (!untilLoaded || config.IP.ContainsKey(BillingKey))
					return false;
				Thread.Sleep(5000);
			}
		}

		/// <summary>
		/// Проверка связи запросом HTTP на адрес IP["CheckNetwork"]: ответ короче 20 символов и начинается с "170"
		/// </summary>
		public static bool PingAlternative()
		{
			try
			{
				string answer = HttpGet(ApplicationConfig.Instance.IP["CheckNetwork"].Domain, "GalmeVo/3.0", 15000);
				return !string.IsNullOrEmpty(answer) && answer.Length < 20 && answer.StartsWith("170", StringComparison.Ordinal);
			}
			catch (Exception e)
			{
				Logs.BillingError.Warning("Проверка связи по HTTP не прошла: " + e.Message);
				return false;
			}
		}

		private static string HttpGet(string url, string userAgent, int timeout)
		{
			var request = (HttpWebRequest)WebRequest.Create(url);
			request.UserAgent = userAgent;
			request.Method = "GET";
			request.ProtocolVersion = HttpVersion.Version10;
			request.Timeout = timeout;
			request.Headers.Add("Accept-Charset", "windows-1251,utf-8;q=0.7,*;q=0.7");
			request.KeepAlive = false;
			using (WebResponse response = request.GetResponse())
			using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
				return reader.ReadToEnd();
		}

		/// <summary>
		/// POST запроса на адрес процессинга. Возвращает тело ответа или null, если связи нет
		/// (status = NetworkUnreachable или TimeoutException); иначе status = Result ответа.
		/// </summary>
		private string Post(string json, string command, int timeout, out PaymentStatus status)
		{
			try
			{
				byte[] body = Encoding.UTF8.GetBytes(json);
				var request = (HttpWebRequest)WebRequest.Create(ApplicationConfig.Instance.IP[BillingKey].Domain);
				request.Method = "POST";
				request.ContentType = "application/json";
				request.Timeout = timeout;
				request.ReadWriteTimeout = timeout;
				request.ContentLength = body.Length;
				using (Stream stream = request.GetRequestStream())
					stream.Write(body, 0, body.Length);
				string answer;
				using (WebResponse response = request.GetResponse())
				using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
					answer = reader.ReadToEnd();
				NetworkConnected = true;
				status = BaseResponce.FromString<BaseResponce>(answer).Result;
				if (status == PaymentStatus.InvalidArgument)
					OnInvalidArgumentReceived?.Invoke(1, "Процессинг: InvalidArgument на " + command, json, (uint)json.GetHashCode());
				return answer;
			}
			catch (WebException e)
			{
				NetworkConnected = false;
				status = e.Status == WebExceptionStatus.Timeout ? PaymentStatus.TimeoutException : PaymentStatus.NetworkUnreachable;
				Logs.BillingError.Warning("{0}: нет ответа процессинга: {1}", command, e.Message);
				return null;
			}
			catch (KeyNotFoundException)
			{
				NetworkConnected = false;
				status = PaymentStatus.NetworkUnreachable;
				Logs.BillingError.Warning("{0}: нет адреса процессинга {1}", command, BillingKey);
				return null;
			}
			catch (Exception e) when (!(e is JsonException))
			{
				Logs.BillingError.Error("{0}: {1}", command, e.ToString());
				NetworkError?.Invoke();
				throw;
			}
		}

		/// <summary>
		/// Отправляет запрос и разбирает ответ; null - нет связи
		/// </summary>
		private T Exchange<T>(object request, out PaymentStatus status, int timeout = DefaultTimeout) where T : class
		{
			string json = request.ToString();
			string command = JsonConvert.DeserializeAnonymousType(json, new { Command = "" }).Command;
			string answer = Post(json, command, timeout, out status);
			return answer == null ? null : BaseResponce.FromString<T>(answer);
		}

		/// <summary>
		/// Загрузка для загрузчиков: нет связи или Result не ActionOk - ObjectNotFoundException
		/// ("Не удалось ..." при отказе связи: её загрузчики повторяют)
		/// </summary>
		private T Load<T>(object request, params PaymentStatus[] alsoGood) where T : class
		{
			PaymentStatus status;
			T answer = Exchange<T>(request, out status);
			if (answer == null)
				throw new ObjectNotFoundException("Не удалось связаться с процессингом", status);
			if (status != PaymentStatus.ActionOk && !alsoGood.Contains(status))
				throw new ObjectNotFoundException("Процессинг ответил " + status, status);
			return answer;
		}

		/// <summary>
		/// Отправка без данных в ответе: true, если процессинг ответил ActionOk
		/// </summary>
		private bool Send(object request)
		{
			PaymentStatus status;
			return Exchange<BaseResponce>(request, out status) != null && status == PaymentStatus.ActionOk;
		}

		/// <summary>
		/// Запоминает оповещения, игру и анкету из ответа проверки реквизитов
		/// </summary>
		private static void KeepVerifyExtras(Notification[] notifications, GameData game, QuestionnaireRequest[] questionnaire, string chequeId)
		{
			if (notifications != null)
				Notifications = notifications.ToList();
			_game = game;
			long cheque;
			if (questionnaire != null && questionnaire.Length != 0 && long.TryParse(chequeId, out cheque))
				OnServerRequestQuestionnaire?.Invoke(questionnaire, new[] { cheque });
		}
	}

	/// <summary>
	/// Операции EMoneyTransaction
	/// </summary>
	public static class EMoneyTransactionType
	{
		public const int Status = 0;
		public const int Write = 1;
		public const int Create = 2;
	}

	/// <summary>
	/// Таймаут запроса EMoneyTransaction, мс
	/// </summary>
	public static class ElectronicMoneyLimit
	{
		public const int BaseLimit = 20000;
	}
}
