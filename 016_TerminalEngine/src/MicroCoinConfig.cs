/*
 * Keeps one static coin acceptor device for the whole process and turns its events into the static
 * ReceiveCoinEvent, RejectCoinEvent and ErrorCoinEvent. FindMicroCoin must run first, because it
 * sets both the device and the forbidden ports. StartCoin and StopCoin drive acceptance. When
 * either one hits an IOException, it releases the device, finds it again with the stored ports,
 * and optionally retries the action.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Terminal.Entities;
using Terminal.Providers.Hardware.CoinAcceptor;
using Terminal.Service.Loging;

namespace Terminal.Engine
{
	public class MicroCoinConfig
	{
		/// <summary>
		/// An instance property over the static field, so every instance reads and replaces the
		/// same device.
		/// </summary>
		public CoinAcceptor CoinAcceptor
		{
			get
			{
				return MicroCoinConfig._coinAcceptor;
			}
			set
			{
				MicroCoinConfig._coinAcceptor = value;
			}
		}

		/// <summary>
		/// Disposes any earlier device, searches again while skipping the given ports, and
		/// subscribes both handlers. Returns the device, or null if none is found or the search
		/// throws.
		/// </summary>
		public static CoinAcceptor FindMicroCoin(string[] forbiddenPorts)
		{
			CoinAcceptor result;
			try
			{
				// Stored so SecondInit can repeat the same search after a port failure.
				MicroCoinConfig._forbiddenPorts = forbiddenPorts;
				if (MicroCoinConfig._coinAcceptor != null)
				{
					MicroCoinConfig._coinAcceptor.Dispose();
				}
				MicroCoinConfig._coinAcceptor = CoinAcceptor.Find(forbiddenPorts);
				if (MicroCoinConfig._coinAcceptor != null)
				{
					MicroCoinConfig._coinAcceptor.ErrorMessageAccepted += MicroCoinConfig.CoinAcceptor_ErrorMessageAccepted;
					MicroCoinConfig._coinAcceptor.CoinAccepted += MicroCoinConfig.CoinAcceptor_CoinAccepted;
				}
				result = MicroCoinConfig._coinAcceptor;
			}
			catch (Exception ex)
			{
				Logs.CoinAcceptor.Error(ex.ToString());
				result = null;
			}
			return result;
		}

		public static bool StartCoin()
		{
			bool result;
			try
			{
				// On the merchandise-load and menu pages, acceptance is not started but success is
				// still reported.
				if (InterfaceSettings.CurentPage == InterfacePage.MerchLoad || InterfaceSettings.CurentPage == InterfacePage.Menu)
				{
					result = true;
				}
				else
				{
					try
					{
						MicroCoinConfig._coinAcceptor.StartAccept();
						Logs.CoinAcceptor.Info("Старт приема монет успешно");
						result = true;
					}
					catch (Exception ex)
					{
						Logs.CoinAcceptor.Error(ex.ToString());
						// Only an IOException triggers recovery. Any other failure returns false,
						// including the NullReferenceException thrown when no device was found.
						if (ex is IOException)
						{
							Logs.CoinAcceptor.Error("Ошибка при старте монетоприемника, возможно отпадал порт" + ex.ToString());
							// The delegate reads the field when it runs, so the retry runs on
							// the device SecondInit finds.
							result = MicroCoinConfig.RestorationWorkCoinAcceptor(delegate { MicroCoinConfig._coinAcceptor.StartAccept(); });
						}
						else
						{
							result = false;
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logs.CoinAcceptor.Error("Ошибка монетоприемника: " + ex.ToString());
				result = false;
			}
			return result;
		}

		public static bool StopCoin()
		{
			try
			{
				if (MicroCoinConfig._coinAcceptor != null)
				{
					MicroCoinConfig._coinAcceptor.StopAccept();
					Logs.CoinAcceptor.Info("Остановка приема монет");
					return true;
				}
			}
			catch (Exception ex)
			{
				Logs.CoinAcceptor.Error("Ошибка монетоприемника: " + ex.ToString());
				if (ex is IOException)
				{
					Logs.CoinAcceptor.Error("Ошибка при остановки монетоприемника, возможно отпадал порт" + ex.ToString());
					// No action is passed here, so a successful re-find alone counts as success
					// and StopAccept is not repeated on the new device.
					return MicroCoinConfig.RestorationWorkCoinAcceptor(null);
				}
				return false;
			}
			// Reached when no device is held.
			return false;
		}

		/// <summary>
		/// Finds the device again and then runs the optional action. If the action throws, the new
		/// device is released too, which leaves the field null.
		/// </summary>
		private static bool RestorationWorkCoinAcceptor(Action coinStartStop)
		{
			if (MicroCoinConfig.SecondInit())
			{
				try
				{
					if (coinStartStop != null)
					{
						coinStartStop();
					}
					Logs.CoinAcceptor.Info("Попытка восстонавления работы монетопримника прошла успешно");
					return true;
				}
				catch (Exception ex)
				{
					Logs.CoinAcceptor.Error("После повторной успешной инициализации не удалось восстоновить корректную работу монетоприемника: " + ex.ToString());
					MicroCoinConfig.ReleaseCoinAcceptor();
					return false;
				}
			}
			return false;
		}

		/// <summary>
		/// Releases the current device first so its handlers are detached, then searches with the
		/// stored ports. Returns false when nothing is found or the search throws.
		/// </summary>
		private static bool SecondInit()
		{
			bool result = false;
			try
			{
				MicroCoinConfig.ReleaseCoinAcceptor();
				Logs.CoinAcceptor.Error("Попытка повторной инициализации");
				MicroCoinConfig._coinAcceptor = CoinAcceptor.Find(MicroCoinConfig._forbiddenPorts);
				if (MicroCoinConfig._coinAcceptor != null)
				{
					MicroCoinConfig._coinAcceptor.ErrorMessageAccepted += MicroCoinConfig.CoinAcceptor_ErrorMessageAccepted;
					MicroCoinConfig._coinAcceptor.CoinAccepted += MicroCoinConfig.CoinAcceptor_CoinAccepted;
					result = true;
				}
			}
			catch (Exception ex)
			{
				Logs.CoinAcceptor.Error("Повторная попытка инициализации прошла неуспешно. Проверьте работоспособность монетоприемника: " + ex.ToString());
				result = false;
			}
			return result;
		}

		private static void ReleaseCoinAcceptor()
		{
			// The field is cleared before disposing, so other code never reaches a device being
			// disposed; dispose errors are only logged.
			CoinAcceptor coinAcceptor = MicroCoinConfig._coinAcceptor;
			MicroCoinConfig._coinAcceptor = null;
			if (coinAcceptor == null)
			{
				return;
			}
			coinAcceptor.ErrorMessageAccepted -= MicroCoinConfig.CoinAcceptor_ErrorMessageAccepted;
			coinAcceptor.CoinAccepted -= MicroCoinConfig.CoinAcceptor_CoinAccepted;
			try
			{
				coinAcceptor.Dispose();
			}
			catch (Exception ex)
			{
				Logs.CoinAcceptor.Error(ex.ToString());
			}
		}

		/// <summary>
		/// Synchronized on a static method locks on the type, so coin and error notifications are
		/// handled one at a time.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		private static void CoinAcceptor_CoinAccepted(object sender, CoinAcceptorCoinEventArgs e)
		{
			byte coinCode = e.CoinCode;
			string coinName = e.CoinName;
			// The value arrives in hundredths, so 500 becomes 5.00 before subscribers receive it.
			decimal coinValue = e.CoinValue / 100m;
			Logs.CoinAcceptor.Info(string.Format("Byte code: {0} -- {1} -- {2}", coinCode, coinName, coinValue));
			if (MicroCoinConfig.ReceiveCoinEvent != null)
			{
				MicroCoinConfig.ReceiveCoinEvent(coinValue, MoneyType.Coin);
			}
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		private static void CoinAcceptor_ErrorMessageAccepted(object sender, CoinAcceptorErrorEventArgs e)
		{
			// Error byte 1 is reported as a rejected coin with no text. Every other byte goes to
			// ErrorCoinEvent together with its message.
			if (e.ErrorByte == 1)
			{
				if (MicroCoinConfig.RejectCoinEvent != null)
				{
					MicroCoinConfig.RejectCoinEvent(null, MoneyType.Coin);
				}
				Logs.CoinAcceptor.Info(e.ErrorMessage);
				return;
			}
			if (MicroCoinConfig.ErrorCoinEvent != null)
			{
				MicroCoinConfig.ErrorCoinEvent(e.ErrorByte, e.ErrorMessage);
			}
			Logs.CoinAcceptor.Info("byte:{0}; message: {1}", e.ErrorByte, e.ErrorMessage);
		}

		public static event Action<decimal, MoneyType> ReceiveCoinEvent;

		public static event Action<string, MoneyType> RejectCoinEvent;

		public static event Action<byte, string> ErrorCoinEvent;

		private static CoinAcceptor _coinAcceptor;

		private static string[] _forbiddenPorts;
	}
}
