using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Xna.Framework;

using Microsoft.Xna.Framework.Input;
using XNA.Controls;
using Newtonsoft.Json;
using QRCoder;

using Terminal.Engine;
using Terminal.Entities;
using Terminal.Logic.LifeCycle;
using Terminal.Logic.Payments;
using Terminal.ManagerApplication;
using Terminal.Payment.API;
using Terminal.Provider.Hardware.Monitoring;
using Terminal.Providers;
using Terminal.Providers.Security;
using Terminal.Providers.Hardware.BillValidator;
using Terminal.Providers.Hardware.BillValidator.CCNet;
using Terminal.Providers.Hardware.PosTerminal;
using Terminal.Providers.Hardware.Printer;
using Terminal.Providers.Network;
using Terminal.Providers.Processing;
using Terminal.Providers.Processing.Galmevo;
using Terminal.Providers.Storage;
using Terminal.Providers.Hardware.PosTerminal.Ingenico_UC180B;

using Terminal.Payment.UI.Panels;

using Terminal.Service.Loging;
using Terminal.Service.Settings;

using Color = System.Drawing.Color;
using Rectangle = System.Drawing.Rectangle;
using Point = Microsoft.Xna.Framework.Point;
using Cheque = Terminal.Entities.Cheque;

namespace Terminal.Payment.UI
{
	public static partial class Commons
	{
		#region Properties

		private static bool _needReset;
		private static bool _searchIsExecuted;
		private static bool _needInitValidator;
		private static bool _isBadStatusValidator;
		internal const int BUTTON_WIDTH = 320;
		private static int _additionalAccounts = 99999999;
		internal static Microsoft.Xna.Framework.GraphicsDeviceManager GraphicsDeviceManager { get; set; }
		
		internal static InputOutputInfo InputOutput { get; set; } = null;
		

		internal static int SessionTime { get; set; }
		internal static int CurentTime { get; set; }
		internal static int MaxTime { get; } = 60;
		internal static IncassationFromBilling IncassFromBilling { get; set; } = null;

		private static int _validatorInitInterval;
		internal static ushort LoadingTime { get; set; }

		private static System.Timers.Timer _checkAcceptingValidatorTimer;

		internal static CasseteStatus LastValidatorStatus;

		internal static PromoInfo[] Promo { get; set; }

		private static byte _tryes;
		internal static List<string> Details { get; set; }

		internal static int[] Monobank = new[] { 13018, 7989, 3022, 8885, 13017, 869 };

		private static bool _withoutStacker;

		internal static long TimeBecamingBadStatus { get; set; }

		private static bool _isGoodValidatorStatus;

		private static bool _newVersionDetected;
		private static string _nameValidator;
		private static string _modelValidator;
		private static string _textVersionUpdating;
		

		private static ValidatorSettings _validatorSettings;
		private static ValidatorProtocol _typeBillValidator;

		/// <summary>
		/// Any funds type other than null, empty or "cash" counts as e-money.
		/// </summary>
		public static bool IsEmoneyFundsType => !String.IsNullOrEmpty(_fundsType) && _fundsType != "cash";

		internal static bool IsMoveBanknote { get; set; }

		/// <summary>
		/// Every change is logged with the full stack trace, so the log shows which path flagged
		/// the validator as good or bad.
		/// </summary>
		internal static bool IsBadStatusValidator
		{
			get => _isBadStatusValidator;
			set
			{
				_isBadStatusValidator = value;
				Logs.Debug.Debug($"Зміна булевого статусу валідатора з {Environment.StackTrace}");
			}
		}

		internal static bool IsValidatorInitialized { get; set; }

		internal static ulong MassterPassSession { get; set; }

		internal static string ValidatorPort { get; set; }

		internal static bool ForEditRequisites { get; set; }

		internal static bool PosActived { get; set; }

		internal static string LastMobileNumber { get; set; }

		private static string _fundsType { get; set; }

		internal static byte MccForPayWayViaPos { get; set; } = 0;

		internal static readonly object _lockingObjForPos = new object();
		internal static string ResidueCheque { get; set; }

		/// <summary>
		/// Reading NeedReset clears the flag, so a set is seen by only one reader; a second read
		/// returns false until it is set again.
		/// </summary>
		internal static bool NeedReset
		{
			get
			{
				var tmp = _needReset;
				_needReset = false;
				return tmp;
			}

			set => _needReset = value;
		}

		/// <summary>
		/// Clearing FundsType to null also resets MccForPayWayViaPos to 0, so a stale card MCC does
		/// not carry over to the next payment.
		/// </summary>
		internal static string FundsType
		{
			get => _fundsType;
			set
			{
				_fundsType = value;
				if(_fundsType == null) MccForPayWayViaPos = 0;
			}
		}

		private static BillingProtocol _protocolJson;

		internal static bool IsSupportPrinterAllPrintModes => Equipment.Instance.Printer != null &&
		                                                     Equipment.Instance.Printer.SupportedPrintModes
			                                                     .HasFlag(PrintMode.LowQuality) &&
		                                                     Equipment.Instance.Printer.SupportedPrintModes
			                                                     .HasFlag(PrintMode.HighQuality);

		#endregion

		#region Common

		internal static void ClickOnButton(string unit, string ident)
		{
			UpdateTime();

			Terminal.Mediator.Common.Instance.AddClickButton(unit, ident);
			ScreenSaverAPI.Instance.RestartScreenSaver();
		}

		/// <summary>
		/// Resets the inactivity countdown. A basket with inserted notes on the data-entry page
		/// gets 41 instead of MaxTime (60). The Emoney and SettingItemPrice pages and an active POS
		/// session keep their current countdown.
		/// </summary>
		internal static void UpdateTime()
		{
			if (PaymentLogicBasket.IsOpenedBasket && PaymentLogicBasket.GetBasket().Nominals.Count > 0 && InterfaceSettings.CurentPage == InterfacePage.EnterDataForPay)
				CurentTime = 41;
			else if (InterfaceSettings.CurentPage != InterfacePage.Emoney &&
			         InterfaceSettings.CurentPage != InterfacePage.SettingItemPrice &&
			         !PosActived)
				CurentTime = MaxTime;

			// An open personal session or basket also refreshes its own 40-unit session timer,
			// separate from CurentTime.
			if (PersonalPaymentLogic.IsOpenedSession || PaymentLogicBasket.IsOpenedBasket)
				SessionTime = 40;
		}

		/// <summary>
		/// Takes a screenshot with scrot into WorkDir, then blurs it in the background for use as a
		/// backdrop.
		/// </summary>
		internal static void CreateScreenShot()
		{
			Helper.SystemCommand("scrot", "'ssbg.png' -e 'mv $f " + ApplicationConfig.Instance.WorkDir + "'", null, true, false, null, out var result, true);

			var threadName = Thread.CurrentThread.Name;

			System.Threading.Tasks.Task.Run(() =>
			{
				Thread.CurrentThread.Priority = ThreadPriority.AboveNormal;

				try
				{
					Thread.CurrentThread.SetName(threadName + "/t_1");

					// Each pass is a box blur with a 5x5 window anchored at (i, j) and clipped at
					// the 1280x1024 edge. The averaged colour is written back over the same
					// window, so later pixels overwrite earlier blocks.
					int numberPixel = 5;
					// Three passes reread the file each time, so every pass blurs the previous
					// result; the 2-second sleep spaces out the disk writes.
					for (byte count = 0; count < 3; count++)
					{
						Bitmap bmp, res;
						bmp = new Bitmap(ApplicationConfig.Instance.WorkDir + Path.DirectorySeparatorChar + "ssbg.png");
						res = new Bitmap(1280, 1024);
						using (Graphics gr = Graphics.FromImage(res))
						{
							gr.DrawImage(bmp, new Rectangle(0, 0, 1280, 1024),
							             new Rectangle(0, 0, 1280, 1024), GraphicsUnit.Pixel);
						}

						for (int i = 0; i < 1280; i++)
							for (int j = 0; j < 1024; j++)
							{
								int R = 0;
								int G = 0;
								int B = 0;
								int c = 0;
								for (int t = i; t < i + numberPixel && t < 1280; t++)
									for (int tt = j; tt < j + numberPixel && tt < 1024; tt++)
									{
										Color pix = bmp.GetPixel(t, tt);
										R += pix.R;
										G += pix.G;
										B += pix.B;
										c++;
									}

								// c is never 0, because the window always contains at least pixel
								// (i, j) itself.
								R /= c;
								G /= c;
								B /= c;
								for (int t = i; t < i + numberPixel && t < 1280; t++)
								{
									for (int tt = j; tt < j + numberPixel && tt < 1024; tt++)
										res.SetPixel(t, tt, Color.FromArgb(R, G, B));
								}
							}

						using (Graphics gr = Graphics.FromImage(res))
						{
							// Overlays black at alpha 50 out of 255, darkening the blurred image
							// slightly.
							gr.FillRectangle(new SolidBrush(Color.FromArgb(50, 0, 0, 0)), 0, 0, 1280, 1024);
						}

						// The source bitmap must be disposed before Save, because GDI+ keeps the
						// file locked while the Bitmap is alive and saving to the same path would
						// fail.
						bmp.Dispose();
						res.Save(ApplicationConfig.Instance.WorkDir + Path.DirectorySeparatorChar + "ssbg.png",
						         ImageFormat.Png);
						Thread.Sleep(2000);
					}
				}
				catch (Exception e)
				{
					Logs.AppError.Warning(e.ToString());
				}
			});
		}

		#endregion

		#region Инициализация объектов

		/// <summary>
		/// Startup wiring. The payment logic and I/O info are created first, then the control click
		/// hook is attached, then the validator model and protocol are read if a validator is
		/// present.
		/// </summary>
		internal static void Initialize()
		{
			PaymentProvider.PaymentLogic = new PaymentLogic();

			InputOutput = new InputOutputInfo();

			Control.TotalMessage += ClickOnButton;

			if (Equipment.Instance.Validator != null)
			{
				_modelValidator = Equipment.Instance.Validator.GetModel();
				Logs.Main.Info($"Модель купюроприемника {_modelValidator}");
				// A model name containing "vu" marks a unit without a stacker; a full-cassette
				// event is then reported as Server rather than Stacker.
				_withoutStacker = _modelValidator.ToLower().Contains("vu");
				_nameValidator = Equipment.Instance.Validator.GetValidatorName();
				// Maps the driver's display name to a protocol, which selects the status codes
				// that ValidatorStatusChanged treats as note movement. An unknown name leaves the
				// previous value.
				switch (_nameValidator)
				{
					case "CashCode, JCM (Protocol)":
						_typeBillValidator = ValidatorProtocol.Cashcode_Jcm;
						break;
					case "CashCode (CCNet)":
						_typeBillValidator = ValidatorProtocol.Cashcode;
						break;
					case "MEI":
						_typeBillValidator = ValidatorProtocol.Mei;
						break;
					case "SOLVEREX2Ve":
						_typeBillValidator = ValidatorProtocol.DongleSolverex;
						break;
				}

				// Models containing "FL-" never subscribe to GottenValidatorError, so acceptance
				// errors from them do not trigger re-initialisation.
				if (!_modelValidator.ToUpper().Contains("FL-"))
				{
					BillValidatorConfig.GottenValidatorError += BillValidatorConfig_GottenValidatorError;
					Logs.BillValidator.Info($"Подключились на событие возникновения ошибки при приеме купюрника");
				}
			}

			// Details being non-null is used elsewhere as the signal that initialisation finished,
			// so re-init attempts only start after this line.
			Details = new List<string>();

		}

		#endregion

		#region Закладинг

		/// <summary>
		/// Runs ShowPromo.exe under mono with the promo list as a single-quoted JSON argument. The
		/// process is killed after 20 s, and the caller blocks for 2 s so the window can appear
		/// first.
		/// </summary>
		internal static void ShowPromo(List<PromoInfo> list)
		{
			var process = Helper.SystemCommand("mono", $"ShowPromo.exe '{JsonConvert.SerializeObject(list.ToArray())}'", ApplicationConfig.Instance.WorkDir, false, false, null, out var std, false);

			System.Threading.Tasks.Task.Run(() =>
			                                {
				                                try
				                                {
					                                Thread.Sleep(20000);
					                                process.Kill();
					                                process.Dispose();
				                                }
				                                catch (Exception e)
				                                {
					                                Logs.AppError.Warning(e.ToString());
				                                }
			                                });

			Thread.Sleep(2000);
		}

		#endregion

		#region Config

		internal static void StartConfig()
		{
			Manager.Restart(40);
		}

		#endregion

		#region Encashment

		/// <summary>
		/// Handles cassette removal. While loading without a POS the kiosk is blocked. Strong
		/// encashment goes to the service page. Auto-encashment sends the current encashment and
		/// prints its cheque. Otherwise the collector login page is shown.
		/// </summary>
		internal static void ActionEncashment()
		{
			try
			{
				if(PaymentProvider.PaymentLogic == null) PaymentProvider.PaymentLogic = new PaymentLogic();
				Incassation curentIncassation = PaymentProvider.PaymentLogic.CurrentMoneyEncashment;

				// Without a POS terminal the kiosk cannot take money at all without the cassette,
				// so it goes straight to the blocked Emoney page.
				if (Equipment.Instance.PosTerminal == null && InterfaceSettings.CurentPage == InterfacePage.Loading)
				{
					Logs.Debug.Debug("ІНКАСАЦІЯ: програма завантажується, блокування");
					var parameters = new Dictionary<string, object>(1);
					parameters.Add("privateDescription", "Знята касета");
					InterfaceSettings.SetCurentPage(InterfacePage.Emoney, parameters);
					return;
				}

				if (ApplicationConfig.Instance.OtherSettings.UseStrongIncass)
				{
					Logs.Debug.Debug("ІНКАСАЦІЯ: Налаштована строга інкасація");

					Logs.Debug.Debug("ІНКАСАЦІЯ: Перехід до адмінки");
					InterfaceSettings.SetCurentPage(InterfacePage.Service, null);
				}
				else
				{
					if (ApplicationConfig.Instance.Point.IncassByRemovalStacker)
					{
						Logs.Debug.Debug($"ІНКАСАЦІЯ: Налаштована автоінкасація");
						// An empty encashment with no POS only blocks; there is nothing to send or
						// print.
						if(Equipment.Instance.PosTerminal == null && curentIncassation.GetTotalCount() == 0 && InterfaceSettings.CurentPage != InterfacePage.Service)
						{
							Logs.Debug.Debug($"ІНКАСАЦІЯ: Поточна інкасація не має грошей і програма не в адмінці");
							Dictionary<string, object> parameters = new Dictionary<string, object>(1);
							parameters.Add("privateDescription", "Знята касета");
							Logs.Debug.Debug($"ІНКАСАЦІЯ: Перехід в заблокований");
							InterfaceSettings.SetCurentPage(InterfacePage.Emoney, parameters);
							return;
						}


						if (InterfaceSettings.CurentPage != InterfacePage.Service)
						{
							// With a POS terminal the kiosk stays open for card payments while the
							// encashment is sent.
							if(Equipment.Instance.PosTerminal == null)
							{
								Dictionary<string, object> parameters = new Dictionary<string, object>(1);
								parameters.Add("privateDescription", "Знята касета");
								Logs.Debug.Debug($"ІНКАСАЦІЯ: Перехід в заблокований");
								InterfaceSettings.SetCurentPage(InterfacePage.Emoney, parameters);
							}

							if (curentIncassation.GetTotalCount() == 0) return;

							Logs.Debug.Debug($"ІНКАСАЦІЯ: Спроба відправити поточну інкасацію");
							string statusMessage;
							// If sending fails, the encashment is queued for a later retry, and
							// the cheque still prints with the "ready" status text instead of
							// "done".
							if (PaymentProvider.PaymentLogic.SendMoneyIncassation(new User()) != PaymentStatus.Ok)
							{
								statusMessage = "готова до проведення";
								Logs.Debug.Debug($"ІНКАСАЦІЯ: Інкасація не відправлена, відправляємо на довідправку");
								ExecuteDepositionIncassation.Instance.Enqueue(curentIncassation);
							}
							else statusMessage = "проведена успішно";

							Logs.Debug.Debug($"ІНКАСАЦІЯ: Друкуємо інкасаційний чек");
							Administrator.Instance.PrintIncass(curentIncassation, statusMessage, ApplicationConfig.Instance.OtherSettings.EncashmentChequesCount, ApplicationConfig.Instance.Point.Address);
						}
					}
					else
					{
						Logs.Debug.Debug("ІНКАСАЦІЯ: Не налаштована автоінкасація");
						if (InterfaceSettings.CurentPage != InterfacePage.Service)
						{
							Logs.Debug.Debug($"ІНКАСАЦІЯ: Поточна інкасація має гроші, переходимо до авторизації в меню інкасатора");
							InterfaceSettings.SetCurentPage(InterfacePage.WelcomeToEncashment, null);
						}
					}
				}
			}
			catch (Exception e)
			{
				Logs.Debug.Debug($"ІНКАСАЦІЯ: потік виконання ActionEncashment перервано в виключній ситуації");
				Logs.AppError.Warning(e.ToString());
			}
		}

		#endregion

		#region Прием денег

		/// <summary>
		/// Unsubscribes itself first, so one error burst triggers a single re-init.
		/// InitValidatorTries subscribes again after a successful init.
		/// </summary>
		private static void BillValidatorConfig_GottenValidatorError()
		{
			BillValidatorConfig.GottenValidatorError -= BillValidatorConfig_GottenValidatorError;
			// The V_219 event is sent only on the good-to-bad transition, not on repeated errors.
			if (!IsBadStatusValidator)
				ClientMQ.Instance.Send(EventCreator.Server, EventType.V_219, "Критична помилка при прийомі банкнот");
			IsBadStatusValidator = true;

			if(Details != null) TryInitValidator(1000);
		}

		/// <summary>
		/// A non-zero _validatorInitInterval means a retry loop is already running; the loop's
		/// finally block resets it to 0.
		/// </summary>
		private static void TryInitValidator(int interval)
		{
			if (_validatorInitInterval > 0)
			{
				Logs.BillValidator.Debug("Таймер переинициализации купюрника уже запущен (_validatorInitInterval > 0)");
				return;
			}

			_validatorInitInterval = interval;
			System.Threading.Tasks.Task.Run(InitValidatorTries);
		}

		/// <summary>
		/// Retry loop for re-creating the validator. The interval steps are 1 s (set by the
		/// caller), then 10 s after try 1, 20 s from try 5, and 20 min from try 7. The loop gives
		/// up after try 15. Tries 5 and 6 on Emoney or SettingItemPrice only wait and skip the
		/// fallback handling.
		/// </summary>
		private static void InitValidatorTries()
		{
			if (_needInitValidator)
			{
				Logs.BillValidator.Debug("Таймер переинициализации купюрника уже запущен (_needInitValidator = true)");
				return;
			}

			try
			{
				// The basket is never interrupted: re-init waits while an open basket holds notes.
				_needInitValidator = true;
				while (PaymentLogicBasket.IsOpenedBasket && PaymentLogicBasket.GetBasket().Nominals.Any()) Thread.Sleep(1000);


				while (_needInitValidator)
				{
					// Block the screen only when the kiosk is idle and has no POS. Payment and
					// result pages are left alone so a customer's flow is not cut off.
					if(InterfaceSettings.CurentPage != InterfacePage.Emoney &&
					InterfaceSettings.CurentPage != InterfacePage.EnterMoney && InterfaceSettings.CurentPage != InterfacePage.AnyDesignOfPaymentScreen && InterfaceSettings.CurentPage != InterfacePage.EnterMoneyForExactlyAmount
					&& InterfaceSettings.CurentPage != InterfacePage.Waiting && InterfaceSettings.CurentPage != InterfacePage.PayResult && InterfaceSettings.CurentPage != InterfacePage.FinishPartOfPayment && InterfaceSettings.CurentPage != InterfacePage.Questionnaire && Equipment.Instance.PosTerminal == null)
					{
						Dictionary<string, object> parameters = new Dictionary<string, object>(1);
						parameters.Add("privateDescription", "Намагаємось ініціювати валідатор");
						InterfaceSettings.SetCurentPage(InterfacePage.Emoney, parameters);
					}

					if (Equipment.Instance.Validator != null)
					{
						// The old instance is disposed and cleared before InitValidator so the
						// serial port is free to reopen.
						Equipment.Instance.Validator.Dispose();
						Equipment.Instance.Validator = null;
					}

					Thread.Sleep(1000);

					if (InitValidator(out _))
					{
						// Re-subscribes the error handler that
						// BillValidatorConfig_GottenValidatorError removed, unless it is already
						// registered or the model is "FL-".
						if(!BillValidatorConfig.IsGottenValidatorErrorRegistered(BillValidatorConfig_GottenValidatorError) && !Equipment.Instance.Validator.GetModel().ToUpper().Contains("FL-")) BillValidatorConfig.GottenValidatorError += BillValidatorConfig_GottenValidatorError;
						BillValidatorConfig.ResetStateValidator();
						_needInitValidator = false;
						IsMoveBanknote = false;
						IsBadStatusValidator = false;

						// If a money-entry page is showing, acceptance is restarted after 1 s;
						// otherwise the kiosk returns to the advertisement page.
						if (InterfaceSettings.CurentPage == InterfacePage.EnterMoney || InterfaceSettings.CurentPage == InterfacePage.AnyDesignOfPaymentScreen || InterfaceSettings.CurentPage == InterfacePage.EnterMoneyForExactlyAmount)
						{
							Thread.Sleep(1000);
							Equipment.Instance.StartValidator();
						}
						else InterfaceSettings.SetCurentPage(InterfacePage.Advertisement, null);

						return;
					}

					_tryes++;

					if (_tryes == 1) _validatorInitInterval = 10000;

					// From try 5 onward, money already inserted is paid out as-is
					// (PayOrdinaryPayment or PayBasket with false), so the customer is not left
					// waiting on a dead validator.
					if (_tryes >= 5)
					{
						if (_tryes < 7 && (InterfaceSettings.CurentPage == InterfacePage.Emoney ||
						                   InterfaceSettings.CurentPage == InterfacePage.SettingItemPrice))
						{
							if (_tryes == 5) _validatorInitInterval = 20000;
							Thread.Sleep(_validatorInitInterval);
							continue;
						}

						var message = new Dictionary<string, object>(1);
						message.Add("privateDescription", "Неполадки з валідатором і POS-терміналом");

						switch (InterfaceSettings.CurentPage)
						{
							case InterfacePage.EnterMoney:
							case InterfacePage.EnterMoneyForExactlyAmount:
							{
								if (PaymentProvider.CurrentPayment.Nominals.Count > 0) PayOrdinaryPayment(false);
								else if(Equipment.Instance.PosTerminal == null) InterfaceSettings.SetCurentPage(InterfacePage.Emoney, message);
								break;
							}
							case InterfacePage.AnyDesignOfPaymentScreen:
							{
								if (PaymentLogicBasket.IsOpenedBasket && PaymentLogicBasket.GetBasket().Nominals.Count > 0)
								{
									PayBasket(false);
								}
								else if (Equipment.Instance.PosTerminal == null) InterfaceSettings.SetCurentPage(InterfacePage.Emoney, message);
								break;
							}
							default:
							{
								if (Equipment.Instance.PosTerminal == null) InterfaceSettings.SetCurentPage(InterfacePage.Emoney, message);
								break;
							}
						}

						if (_tryes == 5) _validatorInitInterval = 20000;
					}

					if (_tryes == 7) _validatorInitInterval = 20 * 60 * 1000;

					if (_tryes > 15) _needInitValidator = false;

					Thread.Sleep(_validatorInitInterval);
				}
			}
			catch (Exception e)
			{
				Logs.AppError.Warning(e.ToString());
			}
			finally
			{
				// Resetting both counters lets TryInitValidator start a new loop later.
				_tryes = 0;
				_validatorInitInterval = 0;
			}
		}

		/// <summary>
		/// Tracks whether a note is in transit. The codes differ per protocol, so the protocol
		/// selected in Initialize decides which codes set or clear IsMoveBanknote. Clears are
		/// skipped while EnterMoney is still accepting a note.
		/// </summary>
		private static void ValidatorStatusChanged(ValidatorStatus obj)
		{
			Logs.BillValidator.Debug($"Status -> Code:{obj.Code} ErrorRank:{obj.ErrorRank} Message:{obj.Message}");

			switch (_typeBillValidator)
			{
				case ValidatorProtocol.Cashcode_Jcm:
					if (obj.Code == 0x12) IsMoveBanknote = true;
					else if (obj.Code == 0x11 && !EnterMoney.Instance.NoteAccepting) IsMoveBanknote = false;
					break;
				case ValidatorProtocol.Cashcode:
					if (obj.Code == 0x15) IsMoveBanknote = true;
					else if (obj.Code == 0x16 && !EnterMoney.Instance.NoteAccepting) IsMoveBanknote = false;
					break;
				case ValidatorProtocol.Mei:
				case ValidatorProtocol.DongleSolverex:
					if (obj.Code == 0x1B && !EnterMoney.Instance.NoteAccepting) IsMoveBanknote = true;
					else if (obj.Code == 0x0D || obj.Code == 0x14) IsMoveBanknote = false;
					break;
			}

			// ErrorRank 0 is an informational status; only ranked errors go on to the message
			// checks below.
			if (obj.ErrorRank == 0) return;
			// Errors are matched by substrings of the driver's Russian messages, so changing that
			// text in the driver breaks these branches.
			if (obj.Message.Contains("Кассета полна"))
			{
				if (_isGoodValidatorStatus)
					_isGoodValidatorStatus = false;
				ClientMQ.Instance.Send(_withoutStacker ? EventCreator.Server : EventCreator.Stacker, EventType.V_205, "IV");
				Validator_SuspiciousOperation(5);
				IsBadStatusValidator = true;
				TimeBecamingBadStatus = (long)DateTime.Now.TimeOfDay.TotalSeconds;
				// CCNet validators are excluded from forced re-init; they report recovery through
				// ValidatorBecameNormal, which is wired to Validator_WasResumed.
				if (Details != null && !(Equipment.Instance.Validator is CCNet)) TryInitValidator(10000);
			}
			else if (obj.Message.Contains("Возврат купюры"))
				IsMoveBanknote = false;
			else
			{
				var p = new Dictionary<string, object>(1);
				p.Add("privateDescription", "Неполадки з валідатором");
				
				if (obj.Message.Contains("Отказ одного из оптических сенсоров"))
				{
					if(_isGoodValidatorStatus)
						_isGoodValidatorStatus = false;
					ClientMQ.Instance.Send(EventCreator.Server, EventType.V_216, "IV");
					IsBadStatusValidator = true;
					TimeBecamingBadStatus = (long)DateTime.Now.TimeOfDay.TotalSeconds;
					// For CCNet, or before Details is set, the kiosk is blocked only if no money
					// is held in the basket or payment, no payment/service page is open and no POS
					// exists; otherwise the state is just logged.
					if (Details != null && !(Equipment.Instance.Validator is CCNet)) TryInitValidator(10000);
					else if ((!PaymentLogicBasket.IsOpenedBasket || !PaymentLogicBasket.GetBasket().Nominals.Any()) && (PaymentProvider.CurrentPayment == null || !PaymentProvider.CurrentPayment.Nominals.Any()) && (InterfaceSettings.CurentPage != InterfacePage.Emoney
					&& InterfaceSettings.CurentPage != InterfacePage.EnterMoney && InterfaceSettings.CurentPage != InterfacePage.AnyDesignOfPaymentScreen && InterfaceSettings.CurentPage != InterfacePage.EnterMoneyForExactlyAmount
					&& InterfaceSettings.CurentPage != InterfacePage.Waiting && InterfaceSettings.CurentPage != InterfacePage.Service && InterfaceSettings.CurentPage != InterfacePage.WelcomeToEncashment 
					&& InterfaceSettings.CurentPage != InterfacePage.PayResult) && Equipment.Instance.PosTerminal == null)
						InterfaceSettings.SetCurentPage(InterfacePage.Emoney, p);
					else
					{
						Logs.BillValidator.Debug($"Кошик має гроші: {PaymentLogicBasket.IsOpenedBasket && PaymentLogicBasket.GetBasket().Nominals.Any()}\n" +
						                        $"Платіж має гроші: {PaymentProvider.CurrentPayment != null && PaymentProvider.CurrentPayment.Nominals.Any()}\n" +
						                        $"CurentPage: {InterfaceSettings.CurentPage}\n" +
						                        $"PosTerminal: {(Equipment.Instance.PosTerminal == null ? "відсутній" : "є")}");
					}
				}
				else if (obj.Message.Contains("Отказ транспортного мотора") || obj.Message.Contains("Отказ выравнивающего мотора"))
				{
					if (_isGoodValidatorStatus)
						_isGoodValidatorStatus = false;
					ClientMQ.Instance.Send(EventCreator.Server, EventType.V_213, "IV");
					IsBadStatusValidator = true;
					TimeBecamingBadStatus = (long)DateTime.Now.TimeOfDay.TotalSeconds;
					if (Details != null && !(Equipment.Instance.Validator is CCNet)) TryInitValidator(10000);
				}
				else if (obj.Message.Contains("Другая купюра находится в голове") ||
				         obj.Message.Contains("Купюра замята в приемном устройстве"))
				{
					if(_isGoodValidatorStatus)
						_isGoodValidatorStatus = false;
					ClientMQ.Instance.Send(EventCreator.Server, EventType.V_203, "IV");
					Validator_SuspiciousOperation(5);
					IsBadStatusValidator = true;
					if (InterfaceSettings.CurentPage == InterfacePage.Advertisement && Equipment.Instance.PosTerminal == null)
						InterfaceSettings.SetCurentPage(InterfacePage.Emoney, p);

					TimeBecamingBadStatus = (long)DateTime.Now.TimeOfDay.TotalSeconds;
					
					if (Details != null && !(Equipment.Instance.Validator is CCNet)) TryInitValidator(10000);
				}
				else if (obj.Message.Contains("Сбой работы канала индуктивности"))
					ClientMQ.Instance.Send(EventCreator.Controller, EventType.V_214, "IV");
				else if (obj.Message.Contains("Проблемы с питанием"))
					ClientMQ.Instance.Send(EventCreator.Server, EventType.V_219, "IV");
				else if (obj.Message.Contains("Сбой при работе механизма стекера"))
				{
					if (_isGoodValidatorStatus)
						_isGoodValidatorStatus = false;
					ClientMQ.Instance.Send(EventCreator.Server, EventType.V_219, "IV");
				}
			}
		}

		/// <summary>
		/// Raised when the validator does not switch to accepting. With a POS, the customer is only
		/// warned on the money page. Without a POS, V_223 is persisted so the next init runs
		/// CheckAccepting, and as root the kiosk is blocked and a reboot is requested.
		/// </summary>
		internal static void Validator_ValidatorDidNotTurnOn()
		{
			if(IsValidatorInitialized)
				ClientMQ.Instance.Send(EventCreator.Server, EventType.V_223, null);
			if (Equipment.Instance.PosTerminal != null)
			{
				if(IsValidatorInitialized)
				{
					if (InterfaceSettings.CurentPage == InterfacePage.EnterMoney)
						EnterMoney.Instance.ShowWarningAboutValidatorError();
					else if (InterfaceSettings.CurentPage == InterfacePage.EnterMoneyForExactlyAmount)
						EnterMoneyForExactlyAmount.Instance.ShowWarningAboutValidatorError();
					else if (InterfaceSettings.CurentPage == InterfacePage.AnyDesignOfPaymentScreen)
						EnterMoneyForBasket.ShowWarningAboutValidatorError();
				}
			}
			else
			{
				ValidatorLastState lastState = null;

				try
				{
					lastState = TotalStorage.Instance.SettingsData.Load<ValidatorLastState>();
				}
				catch (ObjectNotFoundException)
				{
					lastState = new ValidatorLastState();
				}

				if (Environment.UserName == "root")
				{
					var parameters = new Dictionary<string, object>(2);
					parameters.Add("privateDescription", "Валідатор не переключився на прийом");
					parameters.Add("publicDescription", (byte) 100);
					// During loading, the block and reboot run in the background after 2 minutes
					// so startup is not held up.
					if (InterfaceSettings.CurentPage == InterfacePage.Loading)
					{
						var threadName = Thread.CurrentThread.Name;
						System.Threading.Tasks.Task.Run(() =>
						                    {
							                    try
							                    {
								                    Thread.CurrentThread.SetName(threadName + "/t_2");
								                    InterfaceSettings.SetCurentPage(InterfacePage.Emoney, parameters);
								                    Thread.Sleep(120000);
								                    ClientMQ.AddCommandReboot("не включения купюроприемника зеленым светом");
							                    }
							                    catch (ThreadAbortException) { }
							                    catch (Exception e)
							                    {
								                    Logs.AppError.Warning(e.ToString());
							                    }
						                    });
					}
					else
					{
						InterfaceSettings.SetCurentPage(InterfacePage.Emoney, parameters);
						ClientMQ.AddCommandReboot("не включения купюроприемника зеленым светом");
					}
				}

				lastState.LastState = EventType.V_223;
				lastState.TimeLastStatus = DateTime.Now;
				TotalStorage.Instance.SettingsData.Store(lastState);
			}
		}

		/// <summary>
		/// Synchronized on the Commons type, so concurrent re-init and search threads cannot run
		/// the init at the same time.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		internal static bool InitValidator(out string resultUA)
		{
			resultUA = "";
			IsValidatorInitialized = false;
			ValidatorPort = "unknown";
			EventType lastCodeValidator = EventType.V_207;

			try
			{
				_validatorSettings = TotalStorage.Instance.SettingsData.Load<ValidatorSettings>();
			}
			catch (Exception)
			{
				resultUA = "Немає налаштувань банкнотоприймача";
				ClientMQ.Instance.Send(EventCreator.Server, EventType.V_207, "I");
				return false;
			}




			// Ports used by the POS terminal, modems and car wash are collected; a validator
			// configured on one of them is not opened, to avoid taking another device's port.
			string[] ports = null;
			if (ApplicationConfig.Instance.PosSettings.UsePosTerminal)
			{
				if (Equipment.Instance.PosTerminal != null)
				{
					var listPorts = new List<string>();
					listPorts.Add(Equipment.Instance.PosTerminal.Address);
					var modemPorts = GetModemPorts();
					if (modemPorts != null && modemPorts.Length != 0) listPorts.AddRange(modemPorts);

					ports = listPorts.ToArray();
				}
			}

			if (ports == null) ports = GetModemPorts();

			if (Equipment.Instance.Washing != null)
			{
				var list = new List<string>();
				if(ports != null) list.AddRange(ports);
				list.Add(Equipment.Instance.Washing.Port);
				ports = list.ToArray();
			}

			if (_validatorSettings != null && (ports == null || !ports.Contains(_validatorSettings.Port)))
			{
				Logs.BillValidator.Debug("Приступаем к инициализации");
				try
				{
					#region Инициализация валидатора

					// The driver class is chosen by matching the configured protocol name to a
					// type name in the validator assembly. SingleOrDefault throws if two types
					// share the name, which the outer catch reports as not initialised.
					var type = Assembly.GetAssembly(typeof(BillValidator)).GetTypes()
					                   .SingleOrDefault(x => x.Name == _validatorSettings.Protocol);
					if (type != null)
					{
						Equipment.Instance.Validator = (BillValidator) Activator.CreateInstance(type);
						Logs.BillValidator.Debug("Определили класс устройства");

						Equipment.Instance.Validator.CasseteStatusChangedEvent += CasseteStatusChanged;

						// Two attempts with a 3 s pause. On the first failure the instance is
						// disposed at the end of the iteration so the second Init starts clean.
						for (byte count = 0; count < 2; count++)
						{
							if (_validatorSettings.BaudRate > 0)
								Equipment.Instance.Validator.BaudRate = _validatorSettings.BaudRate;
							Logs.BillValidator.Debug("Команда инициализация");
							// Nominal list passed to Init; FindValidator passes the same list plus
							// 1000.
							lastCodeValidator = Equipment.Instance.Validator.Init(_validatorSettings.Port,
							                                                      new[]
							                                                      {
								                                                      1, 2, 5, 20, 50, 100, 200,
								                                                      500,
							                                                      });

							if (lastCodeValidator != EventType.V_201 && !Equipment.Instance.Validator.IsConnectedWithError())
							{
								if (count == 0)
									Thread.Sleep(3000);
								else
									resultUA = "Банкнотоприймач не ініційований. Скористайтесь конфігуратором";

								if (!(Equipment.Instance.Validator is CCNet))
								{
									try
									{
										Equipment.Instance.Validator.Dispose();
									}
									catch (Exception) { }
								}
							}
							else
							{
								if (Equipment.Instance.Validator.IsConnectedWithError())
								{
									string[] lastStatus = BillValidator.TranslateStatus();
									resultUA = "Банкнотоприймач ініціалізований. Але " + lastStatus[0];
								}
								else
								{
									// A baud rate found by the driver is written back, so the next
									// start opens at the working speed.
									if (_validatorSettings.BaudRate == 0 || _validatorSettings.BaudRate != Equipment.Instance.Validator.BaudRate)
									{
										_validatorSettings.BaudRate = Equipment.Instance.Validator.BaudRate;
										TotalStorage.Instance.SettingsData.Store(_validatorSettings);
									}

									// The periodic acceptance check timer is created only once per
									// process (every 30 minutes).
									if (_validatorSettings.CheckAccepting && _checkAcceptingValidatorTimer == null)
                                    {
										_checkAcceptingValidatorTimer = new System.Timers.Timer(30 * 60000);
										_checkAcceptingValidatorTimer.Elapsed += CheckAcceptingValidatorTimer_Elapsed;
										_checkAcceptingValidatorTimer.Start();
									}

									var resultAccepting = true;

									ValidatorLastState lastState = null;

									try
									{
										lastState = TotalStorage.Instance.SettingsData.Load<ValidatorLastState>();
										// The acceptance test runs only if the last stored state
										// was V_223 (did not turn on). Missing state counts as
										// healthy.
										if(lastState.LastState == EventType.V_223)
											resultAccepting = CheckAccepting();
									}
									catch (ObjectNotFoundException)
									{
										//если не сохранялось состояние ранее, то пусть будет 201
									}

									if (resultAccepting)
									{
										_isGoodValidatorStatus = true;
										resultUA = "Банкнотоприймач ініційований";
										IsValidatorInitialized = true;
										if(lastState != null && lastState.LastState == EventType.V_223)
										{
											lastState.LastState = EventType.V_201;
											TotalStorage.Instance.SettingsData.Store(lastState);
										}
									}
									else
									{
										lastCodeValidator = EventType.V_223;
										resultUA = "Банкнотоприймач ініційований, але не приймає банкноти";
									}
								}

								break;
							}

							if (count == 0)
							    Equipment.Instance.Validator.Dispose();
						}
					}

						#endregion
				}
				catch (Exception e)
				{
					resultUA = "Банкнотоприймач не ініційований";
					Logs.BillValidator.Debug("Error init validator {0}", e);
				}
			}

			// V_203 and V_204 codes during money entry flag the current payment with fraud mark 5.
			if ((lastCodeValidator == EventType.V_203 || lastCodeValidator == EventType.V_204) && (InterfaceSettings.CurentPage == InterfacePage.EnterMoney || InterfaceSettings.CurentPage == InterfacePage.EnterMoneyForExactlyAmount || InterfaceSettings.CurentPage == InterfacePage.AnyDesignOfPaymentScreen))
				Validator_SuspiciousOperation(5);

			ClientMQ.Instance.Send(EventCreator.Server, lastCodeValidator, "I");

			if (IsValidatorInitialized)
			{
				ValidatorPort = _validatorSettings.Port;
				_searchIsExecuted = true;
			}
			else if ((Equipment.Instance.Validator == null || (Equipment.Instance.Validator != null && !Equipment.Instance.Validator.IsConnectedWithError())) && !_searchIsExecuted && _validatorSettings != null && _validatorSettings.Port.StartsWith("/dev/ttyUSB"))
			{
				Logs.BillValidator.Info("Будем искать купюроприемник на com-usb переходнике");
				var tempPort = Directory.GetFiles("/dev/", "ttyUSB*");
				if (tempPort.Any())
				{
					_searchIsExecuted = true;
					System.Threading.Tasks.Task.Run(() =>
					{
						FindValidator(ports);
					});
					
					return IsValidatorInitialized;
				}

				Logs.BillValidator.Error("Нет портов для поиска");
			}

			// Handlers are attached to whatever instance exists, even after a failed init, so
			// later status events are still received.
			if (Equipment.Instance.Validator != null)
			{
				Equipment.Instance.Validator.ValidatorStatusChanged += ValidatorStatusChanged;
				Equipment.Instance.Validator.ValidatorFailed += Validator_ValidatorFailed;
				Equipment.Instance.Validator.ValidatorDidNotTurnOn += Validator_ValidatorDidNotTurnOn;
				Equipment.Instance.Validator.SuspiciousOperation += Validator_SuspiciousOperation;
				if (_validatorSettings != null && Equipment.Instance.Validator != null && Equipment.Instance.Validator is CCNet)
					Equipment.Instance.Validator.ValidatorBecameNormal += Validator_WasResumed;
			}

			return IsValidatorInitialized;
		}

		/// <summary>
		/// Sends V_219 only if the validator is still not good after 3 minutes, which filters out
		/// short faults. The kiosk is blocked now on the advertisement page, or at the next return
		/// to it otherwise.
		/// </summary>
		private static void Validator_ValidatorFailed()
		{
			if (_isGoodValidatorStatus)
			{
				_isGoodValidatorStatus = false;
				(new Thread(() =>
				            {
					            Thread.Sleep(180000);
					            if (!_isGoodValidatorStatus) ClientMQ.Instance.Send(EventCreator.Server, EventType.V_219, null);
				            }) {IsBackground = true, Name = Thread.CurrentThread.Name + "/t_200"}).Start();
			}

			if(Equipment.Instance.PosTerminal == null)
			{
				if (InterfaceSettings.CurentPage == InterfacePage.Advertisement) BlockDueToValidator();
				else InterfaceSettings.OnChangeScreen += PageOnChanged2;
			}
		}

		/// <summary>
		/// Removes itself on the first advertisement screen with an empty basket, and blocks only
		/// if the validator is still bad at that moment.
		/// </summary>
		private static void PageOnChanged2(InterfacePage page, object obj)
		{
			if (page == InterfacePage.Advertisement &&
			    (!PaymentLogicBasket.IsOpenedBasket || !PaymentLogicBasket.GetBasket().Nominals.Any()))
			{
				InterfaceSettings.OnChangeScreen -= PageOnChanged2;
				if (IsBadStatusValidator) BlockDueToValidator();

			}
		}

		private static void BlockDueToValidator()
		{
			var p = new Dictionary<string, object>();
			// The key here is spelled "privateDestription", not the "privateDescription" used
			// elsewhere, so this entry is not read under the other key.
			p.Add("privateDestription", new[] { "Неполадки з валідатором", "Неполадки с валидатором", "Validator failure" });
			InterfaceSettings.SetCurentPage(InterfacePage.Emoney, p);
		}

		/// <summary>
		/// CCNet recovery handler. Outside the money pages it waits 10 s and gives up if the status
		/// turned bad again. Then it marks the validator usable and reports V_201. Fraud mark 5 is
		/// added only when the cassette is present.
		/// </summary>
		private static void Validator_WasResumed()
		{
			new Thread(() =>
			           {
				           _isGoodValidatorStatus = true;
				           if (InterfaceSettings.CurentPage != InterfacePage.EnterMoney && InterfaceSettings.CurentPage != InterfacePage.AnyDesignOfPaymentScreen)
				           {
					           Thread.Sleep(10000);
					           if (!_isGoodValidatorStatus)
					           {
						           Logs.BillValidator.Debug("Валідатор протягом 10 секунд не стабілізувався");
						           return;
					           }
				           }

				           if (Equipment.Instance.Validator.GetCassetteStatus() != CasseteStatus.Ok)
				           {
					           Logs.BillValidator.Warning("Валідатор відновив роботу, але касета не вставлена");
					           IsValidatorInitialized = true;
					           IsBadStatusValidator = false;
					           ClientMQ.Instance.Send(EventCreator.Server, EventType.V_201, "II");
				           }
				           else
				           {
					           Logs.BillValidator.Debug("Перехватили событие о восстановлении работы купюроприемника");
					           IsValidatorInitialized = true;
					           IsBadStatusValidator = false;
					           ClientMQ.Instance.Send(EventCreator.Server, EventType.V_201, "II");
					           Validator_SuspiciousOperation(5);

					           // Clearing _needInitValidator makes a running InitValidatorTries
					           // loop exit, because the device has recovered by itself.
					           if (_needInitValidator)
					           {
						           Logs.BillValidator.Debug("Потрібна повна ініціалізація валідатора");
						           _needInitValidator = false;
						           Thread.Sleep(5000);
					           }

					           if (InterfaceSettings.CurentPage == InterfacePage.Emoney)
					           {
						           if (!Manager.RestartOrRebootAccepted)
							           InterfaceSettings.SetCurentPage(InterfacePage.Advertisement, null);
						           else Logs.BillValidator.Debug("Раніше отримано виклик рестарту чи ребуту");
					           }
					           else if (InterfaceSettings.CurentPage == InterfacePage.Loading)
					           {
						           while (InterfaceSettings.CurentPage != InterfacePage.Emoney) Thread.Sleep(1000);
						           InterfaceSettings.SetCurentPage(InterfacePage.Advertisement, null);
					           }
				           }
			           })
			           {
				           IsBackground = true,
				           Name = Thread.CurrentThread.Name + "/t_144"
			           }.Start();
		}

		/// <summary>
		/// Runs on a timer thread. It waits 3 more minutes, skips while prices are being set, and
		/// runs the check now on the advertisement page or at the next arrival there otherwise.
		/// </summary>
		private static void CheckAcceptingValidatorTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			Thread.Sleep(180000);
			if (InterfaceSettings.CurentPage == InterfacePage.SettingItemPrice)
				return;
			if (InterfaceSettings.CurentPage == InterfacePage.Advertisement)
			{
				CheckRegularValidator();
			}
			else
				InterfaceSettings.OnChangeScreen += PageOnChanged;
		}

		private static void CheckRegularValidator()
		{
			Dictionary<string, object> message = new Dictionary<string, object>(1);

			if (Equipment.Instance.Validator.LastState != EventType.V_201)
			{
				ClientMQ.Instance.Send(EventCreator.Server, EventType.V_207, "В момент періодичної перевірки");

				if (InterfaceSettings.CurentPage != InterfacePage.SettingItemPrice && Equipment.Instance.PosTerminal == null)
				{
					message.Add("privateDescription", "Неполадки з валідатором");
					InterfaceSettings.SetCurentPage(InterfacePage.Emoney, message);
				}
			}
			else
			{
				if (CheckAccepting())
					ClientMQ.Instance.Send(EventCreator.Server, EventType.V_201, "В момент періодичної перевірки");
				else
				{
					ClientMQ.Instance.Send(EventCreator.Server, EventType.V_223, "В момент періодичної перевірки");
					if (InterfaceSettings.CurentPage != InterfacePage.SettingItemPrice && Equipment.Instance.PosTerminal == null)
					{
						message.Add("privateDescription", "Валідатор не переключився на прийом");
						InterfaceSettings.SetCurentPage(InterfacePage.Emoney, message);
				    }
				}
				
			}
		}

		/// <summary>
		/// Test acceptance by starting the validator for 5 s. The result is false if
		/// ValidatorDidNotTurnOn fires in that window. The lambda stays subscribed after return, so
		/// every later event also sets IsBadStatusValidator.
		/// </summary>
		private static bool CheckAccepting()
		{
			bool allright = true;
			Equipment.Instance.Validator.ValidatorDidNotTurnOn += () =>
			                                                           {
				                                                           Logs.BillValidator.Debug(
					                                                           "Купюроприемник не переключился на пробный прием денег");
				                                                           IsBadStatusValidator = true;
				                                                           allright = false;
			                                                           };
			Equipment.Instance.StartValidator();
			Thread.Sleep(5000);
			Equipment.Instance.StopValidator();

			return allright;
		}

		/// <summary>
		/// obj holds the modem/POS/wash ports to exclude from the ttyUSB scan. On success the
		/// working port is saved as the new ValidatorSettings. On failure it falls back to a direct
		/// Init on the configured port.
		/// </summary>
		private static void FindValidator(object obj)
		{
			Thread.Sleep(1000);
			try
			{
				var tempPort = Directory.GetFiles("/dev/", "ttyUSB*").ToList();
				Logs.BillValidator.Debug("All usb ports {0}", string.Join("; ", tempPort));

				if (obj is string[] modemPorts && modemPorts.Length != 0)
				{
					Logs.BillValidator.Debug("Modem ports {0}", string.Join("; ", modemPorts));
					foreach (var modemPort in modemPorts)
						tempPort.Remove(modemPort);
				}

				if (_validatorSettings == null || tempPort.Count == 0) return;

				var type = Assembly.GetAssembly(typeof(BillValidator)).GetTypes()
				                   .SingleOrDefault(x => x.Name == _validatorSettings.Protocol);
				if (type != null)
				{
					if (Equipment.Instance.Validator != null)
					{
						try
						{
							Equipment.Instance.Validator.Dispose();
						}
						catch (ThreadAbortException e)
						{
							Logs.AppError.Warning(e.ToShortString());
						}
					}

					BillValidator validator = null;
					try
					{
						validator = BillValidator.Find(tempPort.ToArray(), type);
					}
					catch (Exception e)
					{
						Logs.BillValidator.Error(e.ToString());
					}
					if (validator != null)
					{
						IsValidatorInitialized = true;
						Equipment.Instance.Validator = validator;
						validator.CasseteStatusChangedEvent += CasseteStatusChanged;
						validator.ValidatorStatusChanged += ValidatorStatusChanged;
						validator.ValidatorFailed += Validator_ValidatorFailed;
						validator.ValidatorDidNotTurnOn += Validator_ValidatorDidNotTurnOn;
						validator.SuspiciousOperation += Validator_SuspiciousOperation;
						var resultAccepting = true;
						ValidatorLastState lastState = null;
						try
						{
							lastState = TotalStorage.Instance.SettingsData.Load<ValidatorLastState>();
							if (lastState.LastState == EventType.V_223)
							{
								resultAccepting = CheckAccepting();
							}
						}
						catch (ObjectNotFoundException)
						{
							//если не сохранялось состояние ранее, то пусть будет 201
						}

						if (resultAccepting)
						{
							if (lastState != null && lastState.LastState == EventType.V_223)
							{
								lastState.LastState = EventType.V_201;
								TotalStorage.Instance.SettingsData.Store(lastState);
							}
						}
						else
						{
							ClientMQ.Instance.Send(EventCreator.Server, EventType.V_223, null);
							return;
						}

						//Новое- теперь записываем порт, с которого заработал купюроприемник
						var aa = new ValidatorSettings();
						string s = validator.Port;
						// Ports shorter than 3 characters are not saved, and the settings keep the
						// old port.
						if (string.IsNullOrEmpty(s) || s.Length < 3) return;
						aa.Port = s;
						aa.Protocol = _validatorSettings.Protocol;
						aa.Serial = validator.GetModel();
						if (_validatorSettings != null)
						{
							aa.ReturnBanknotes = _validatorSettings.ReturnBanknotes;
							aa.BlockedBanknote = _validatorSettings.BlockedBanknote;
						}

						TotalStorage.Instance.SettingsData.Store(aa);

						if (Details != null && _needInitValidator) _needInitValidator = false; //Прекращаем попытки инициализации

						while (InterfaceSettings.CurentPage == InterfacePage.Loading)
						{
							Thread.Sleep(1000);
						}

						// After loading ends, a 3 s delay lets the loading page finish before
						// switching to advertisement.
						Thread.Sleep(3000);
						InterfaceSettings.SetCurentPage(InterfacePage.Advertisement, null);
						ClientMQ.Instance.Send(EventCreator.Server, EventType.V_201, "V");
					}
					else
					{
						try
						{
							Equipment.Instance.Validator = (BillValidator)Activator.CreateInstance(type);
							Equipment.Instance.Validator.CasseteStatusChangedEvent += CasseteStatusChanged;
							Equipment.Instance.Validator.ValidatorStatusChanged += ValidatorStatusChanged;
							Equipment.Instance.Validator.ValidatorFailed += Validator_ValidatorFailed;
							Equipment.Instance.Validator.ValidatorDidNotTurnOn += Validator_ValidatorDidNotTurnOn;
							Equipment.Instance.Validator.SuspiciousOperation += Validator_SuspiciousOperation;
							if (_validatorSettings.BaudRate > 0)
								Equipment.Instance.Validator.BaudRate = _validatorSettings.BaudRate;
							var code = Equipment.Instance.Validator.Init(_validatorSettings.Port,
							                                             new[] {1, 2, 5, 20, 50, 100, 200, 500, 1000});

							if (Equipment.Instance.Validator.LastState == EventType.V_201)
							{
								_isGoodValidatorStatus = true;
								if (_validatorSettings.BaudRate == 0 || _validatorSettings.BaudRate != Equipment.Instance.Validator.BaudRate)
								{
									_validatorSettings.BaudRate = Equipment.Instance.Validator.BaudRate;
									TotalStorage.Instance.SettingsData.Store(_validatorSettings);
								}

								if (_validatorSettings.CheckAccepting && _checkAcceptingValidatorTimer == null)
								{
									_checkAcceptingValidatorTimer = new System.Timers.Timer(30 * 60000);
									_checkAcceptingValidatorTimer.Elapsed += CheckAcceptingValidatorTimer_Elapsed;
									_checkAcceptingValidatorTimer.Start();
								}

								var resultAccepting = true;
								IsValidatorInitialized = true;
								ValidatorLastState lastState = null;
								try
								{
									lastState = TotalStorage.Instance.SettingsData.Load<ValidatorLastState>();
									if (lastState.LastState == EventType.V_223)
										resultAccepting = CheckAccepting();
								}
								catch (ObjectNotFoundException)
								{
									//если не сохранялось состояние ранее, то пусть будет 201
								}

								if (resultAccepting)
								{
									if (lastState != null && lastState.LastState == EventType.V_223)
									{
										lastState.LastState = EventType.V_201;
										TotalStorage.Instance.SettingsData.Store(lastState);
									}

									while (InterfaceSettings.CurentPage == InterfacePage.Loading)
									{
										Thread.Sleep(1000);
									}

									Thread.Sleep(3000);
									InterfaceSettings.SetCurentPage(InterfacePage.Advertisement, null);
								}
								else code = EventType.V_223;
							}

							ClientMQ.Instance.Send(EventCreator.Server, code, "V");
						}
						catch (Exception e)
						{
							Logs.BillValidator.Debug("Error init validator {0}", e);
						}
					}

					if (_validatorSettings != null && Equipment.Instance.Validator != null && Equipment.Instance.Validator is CCNet)
						Equipment.Instance.Validator.ValidatorBecameNormal += Validator_WasResumed;
				}
			}
			catch (Exception e)
			{
				Logs.BillValidator.Error(e.ToString());
			}
		}

		/// <summary>
		/// Adds a fraud code to the open basket, or else to the current payment, without
		/// duplicates. A missing list is created first.
		/// </summary>
		internal static void Validator_SuspiciousOperation(int fraud)
		{
			try
			{
				if (PaymentLogicBasket.IsOpenedBasket)
				{
					var basket = PaymentLogicBasket.GetBasket();
					if (basket.Fraud == null)
						basket.Fraud = new List<int>();
					if (!basket.Fraud.Contains(fraud))
						basket.Fraud.Add(fraud);
					TotalStorage.Instance.PaymentsGroupData.Store(basket);
				}
				else if (PaymentProvider.CurrentPayment != null)
				{
					if (PaymentProvider.CurrentPayment.Fraud == null)
						PaymentProvider.CurrentPayment.Fraud = new List<int>(3);
					if (!PaymentProvider.CurrentPayment.Fraud.Contains(fraud))
					{
						PaymentProvider.CurrentPayment.Fraud.Add(fraud);
						TotalStorage.Instance.PaymentsData.Store(PaymentProvider.CurrentPayment);
					}
				}
			}
			catch (Exception e)
			{
				Logs.AppError.Warning(e.ToString());
				ClientMQ.Instance.Send(EventCreator.Controller, EventType.A_140, e.ToString());
			}
		}

		#endregion

		#region Инициализация POS-терминала

		/// <summary>
		/// Working means initialised, instance present, last state V_201 and cassette Ok; the first
		/// failing check is logged.
		/// </summary>
		internal static bool IsValidatorWorkingState()
		{
			if (!IsValidatorInitialized)
			{
				Logs.Debug.Debug("Валідатор не ініційований");
				return false;
			}

			if (Equipment.Instance.Validator == null)
			{
				Logs.Debug.Debug("Не створений об'єкт валідатора");
				return false;
			}

			if (Equipment.Instance.Validator.LastState != EventType.V_201)
			{
				Logs.Debug.Debug("Останній статус валідатора був " + Equipment.Instance.Validator.LastState);
				return false;
			}

			if (Equipment.Instance.Validator.GetCassetteStatus() != CasseteStatus.Ok)
			{
				Logs.Debug.Debug("Статус касети " + Equipment.Instance.Validator.GetCassetteStatus());
				return false;
			}

			return true;
		}

		/// <summary>
		/// Initialises the POS with the first merchant profile's cliche. On failure it reports
		/// P_703 (no server link) or P_702 and retries every 15 minutes in the background until it
		/// succeeds.
		/// </summary>
		internal static bool InitPosTerminal(out string msg)
		{
			msg = "Пос термінал не ініційовано";

			if (ApplicationConfig.Instance.PosMerchants != null && ApplicationConfig.Instance.PosMerchants.Length > 0)
			{
				var res = false;
				try
				{
					res = Equipment.Instance.InitPosTeminal(out msg, ApplicationConfig.Instance.PosMerchants[0].Cliche);
				}
				catch (InvalidOperationException e)
				{
					Logs.PosTerminal.Warning(e.ToString());
					AppLoading.ShowMessageBoxAboutInitializationProblemPos();
					msg = "Пос термінал не ініційовано";
				}

				if (res)
				{
					Equipment.Instance.PosTerminal.OnTransReceiptGotten += PosTerminal_OnTransReceiptGotten;

					System.Threading.Tasks.Task.Factory.StartNew(() =>
					{
						try
						{
							// The version report and day-close loop start 3 s after init.
							Thread.Sleep(3000);
							ClientMQ.Instance.Send(EventCreator.POS_Terminal, EventType.P_701,
							                       Equipment.Instance.PosTerminal.GetSoftwareVersion());
							// VerifyIngenico_UC180B never returns for that model, so it occupies
							// this task for the life of the process.
							VerifyIngenico_UC180B();
						}
						catch (Exception e)
						{
							Logs.AppError.Warning(e.ToString());
						}
					});
				}
				else
				{
					ClientMQ.Instance.Send(EventCreator.POS_Terminal, msg.Contains("відсутній зв'язок з сервером") ? EventType.P_703 : EventType.P_702, null);

					System.Threading.Tasks.Task.Run(() =>
					{
						string retryMessage = null;
						while (true)
						{
							try
							{
								System.Threading.Tasks.Task.Delay(900000).Wait();
								if (Equipment.Instance.InitPosTeminal(out retryMessage, ApplicationConfig.Instance.PosMerchants[0].Cliche))
								{
									Equipment.Instance.PosTerminal.OnTransReceiptGotten += PosTerminal_OnTransReceiptGotten;
									ClientMQ.Instance.Send(EventCreator.POS_Terminal, EventType.P_701,
									                       Equipment.Instance.PosTerminal.GetSoftwareVersion());
									VerifyIngenico_UC180B();
									return;
								}
							}
							catch (Exception e)
							{
								Logs.AppError.Warning(e.ToString());
							}
						}
					});
				}
				
				return res;
			}

			msg = "Відсутні профілі";
			return false;
		}

		private static void PosTerminal_OnTransReceiptGotten(string invoice)
		{
			try
			{
				// For a basket, the P_712 event carries the invoice followed by every cheque id; a
				// bundle contributes only its first payment's id.
				if (PaymentLogicBasket.IsOpenedBasket && PaymentLogicBasket.GetBasket() != null && PaymentLogicBasket.GetBasket().Payments.Length > 0)
				{
					var payments = PaymentLogicBasket.GetBasket().Payments;
					var sb = new StringBuilder(200);
					foreach (var payment in payments)
					{
						if (payment is PaymentReduced) sb.Append(((PaymentReduced)payment).ChequeId).Append(' ');
						else sb.Append(((PaymentsBundle)payment).Payments[0].ChequeId).Append(' ');
					}
					ClientMQ.Instance.Send(EventCreator.POS_Terminal, EventType.P_712, invoice + " " + sb);
				}
				else ClientMQ.Instance.Send(EventCreator.POS_Terminal, EventType.P_712,
				                            invoice + " " + PaymentProvider.CurrentPayment.Cheque);
			}
			catch (Exception e)
			{
				NetworkCommons.SendBug(e, true, "При формировании события 712");
			}
		}

		#endregion

		#region Инициализация мойки

		/// <summary>
		/// The car wash is probed on every port except the modem and POS ports so it does not open
		/// theirs.
		/// </summary>
		internal static bool InitCarWashing(out string resultUA)
		{
			var modemPorts = new List<string>();
			var res = GetModemPorts();
			if (res != null) modemPorts.AddRange(res);
			if (Equipment.Instance.PosTerminal != null) modemPorts.Add(Equipment.Instance.PosTerminal.Address);

			if (!Equipment.Instance.InitCarWashing(out resultUA, modemPorts.ToArray()))
			{
				ClientMQ.Instance.Send(EventCreator.CarWashing, EventType.C_802, resultUA);
				return false;
			}

			ClientMQ.Instance.Send(EventCreator.CarWashing, EventType.C_801, null);
			return true;
		}

		internal static bool InitCoffeeCooker(out string resultUA)
		{
			var ports = new List<string>();
			var p = GetModemPorts();
			if (p != null) ports.AddRange(p);
			if (Equipment.Instance.PosTerminal != null) ports.Add(Equipment.Instance.PosTerminal.Address);
			if (Equipment.Instance.Washing != null) ports.Add(Equipment.Instance.Washing.Port);
			if (Equipment.Instance.CoinAcceptor != null) ports.Add(Equipment.Instance.CoinAcceptor.Port);

			var res = Equipment.Instance.InitCoffeeCooker(ports.ToArray());

			ClientMQ.Instance.Send(EventCreator.CoffeeCooker, res, null);
			// Only Coff_830 and Coff_839 count as success; every other code maps to a staff
			// message and returns false.
			switch (res)
			{
				case EventType.Coff_836:
					resultUA = "В кав'ярному автоматі тревога!";
					break;
				case EventType.Coff_832:
					resultUA = "Помилка стаканчиків!";
					break;
				case EventType.Coff_833:
					resultUA = "Помилка відра!";
					break;
				case EventType.Coff_830:
				case EventType.Coff_839:
					resultUA = "Ініційовано успішно";
					return true;
				case EventType.Coff_834:
					resultUA = "Відсутня вода";
					break;
				case EventType.Coff_831:
					resultUA = "Не відповідає";
					break;
				case EventType.Coff_837:
					resultUA = "Помилка температури!";
					break;
				default:
					resultUA = "Інша помилка";
					break;
			}
			return false;
		}

		/// <summary>
		/// For the Ingenico_UC180B protocol, the POS day is closed once per calendar day. The check
		/// runs every minute, and after a close it sleeps 1 h on first run or 24 h afterwards. Only
		/// the day of month is compared, so a gap of exactly one month with the same day number is
		/// not seen as a new day.
		/// </summary>
		private static void VerifyIngenico_UC180B()
		{
			var type = Assembly.GetAssembly(typeof (IPos)).GetTypes().SingleOrDefault(x => x.Name == ApplicationConfig.Instance.PosSettings.Protocol);
			if (type != null)
			{
				var posTerminal = (IPos) Activator.CreateInstance(type);

				if (posTerminal is Ingenico_UC180B)
				{
					LastClosedPosDay lastDay = null;

					try
					{
						lastDay = TotalStorage.Instance.SettingsData.Load<LastClosedPosDay>();
					}
					catch (ObjectNotFoundException) {}

					if (lastDay == null || lastDay.Day != DateTime.Now.Day)
					{
						Mediator.Common.Instance.CloseDayForPosCommand_OnExecuted(null);
						lastDay = new LastClosedPosDay();
						lastDay.Day = DateTime.Now.Day;
						TotalStorage.Instance.SettingsData.Store(lastDay);
						Thread.Sleep(60 * 60 * 1000); //1 час
					}
					while (true)
					{
						Thread.Sleep(60 * 1000); //1 минута
						if (lastDay.Day != DateTime.Now.Day)
						{
							Mediator.Common.Instance.CloseDayForPosCommand_OnExecuted(null);
							lastDay.Day = DateTime.Now.Day;
							TotalStorage.Instance.SettingsData.Store(lastDay);
							Thread.Sleep(24 * 60 * 60 * 1000); //еще подождем сутки
						}
					}
				}
			}
		}

		#endregion

		#region Мойка и кохофейня

		/// <summary>
		/// Содержит ли оплата услугу мойки
		/// </summary>
		internal static bool IsWashing(short[] types)
		{
			return types.Contains((short)17) || types.Contains((short)18) || types.Contains((short)19) || types.Contains((short)20);
		}

		/// <summary>
		/// Старт мойки у машинки
		/// </summary>
		/// <param name="types">Тип услуги из словаря</param>
		internal static void StartWashing(short[] types)
		{
			// If several wash types are present, the lowest of 17 to 20 wins. The event carries
			// the wash counter plus one.
			if (IsWashing(types))
			{
				int washType = 0;

				if (types.Contains((short)17)) washType = 17;
				else if (types.Contains((short)18)) washType = 18;
				else if (types.Contains((short)19)) washType = 19;
				else if (types.Contains((short)20)) washType = 20;

				var res = Equipment.Instance.Washing.StartWash((short)washType);
				ClientMQ.Instance.Send(EventCreator.CarWashing, res,
				                       Equipment.Instance.Washing.LastWashingQuantity + 1);
			}
		}

		private static void PageOnChanged(InterfacePage page, object obj)
		{
			if (page == InterfacePage.Advertisement)
			{
				InterfaceSettings.OnChangeScreen -= PageOnChanged;
				CheckRegularValidator();
			}
		}

		#endregion

		#region Инициализация принтера

		/// <summary>
		/// Recreates the printer from stored settings, migrating old-format settings once. For
		/// non-standard printers a /dev/usb/lp path is replaced with the first lp* device found. On
		/// any failure, dictionary type 24 is cleared.
		/// </summary>
		internal static bool InitPrinter()
		{
			var initialized = false;

			try
			{
				if (Equipment.Instance.Printer != null)
				{
					Equipment.Instance.Printer.Dispose();
					Equipment.Instance.Printer = null;
					Thread.Sleep(200);
				}

				PrinterSettings printerSettings = null;

				try
				{
					printerSettings = TotalStorage.Instance.SettingsData.Load<PrinterSettings>();
				}
				catch (ObjectNotFoundException) {
					try
					{
						printerSettings = PrinterSettings.MigrateToNewType(TotalStorage.Instance.SettingsData.Load<PrinterSettingsForStorage>());
						TotalStorage.Instance.SettingsData.Store(printerSettings);
					} catch (ObjectNotFoundException) { return false; }
				}

				var type = Assembly.GetAssembly(typeof(Printer)).GetTypes()
				                   .SingleOrDefault(x => x.Name == printerSettings.Name);
				if (type != null)
				{
					var p = (Printer) Activator.CreateInstance(type);
					var port = printerSettings.Port;

					if (printerSettings.Name != "StandardPrinter" && port.Contains("/dev/usb/lp"))
					{
						if (Directory.Exists("/dev/usb"))
						{
							var securityArr = Directory.GetFiles("/dev/usb", "lp*", SearchOption.TopDirectoryOnly);
							if (securityArr.Length > 0)
								port = securityArr[0];
						}
						else
						{
							Logs.Printer.Warning("Принтер {0} не подключен", printerSettings.Name);
							return false;
						}
					}

					var code2 = p.Init(port, FontSize.Size09,
					                   printerSettings.SpeedPort);
					// SpecialState still counts as usable, as it does in PrintByCommand and
					// GetTalon.
					if (code2 != PrinterStatus.Ready && code2 != PrinterStatus.SpecialState) return false;
					p.UpdateSettings(printerSettings.PrintSettings);
					Equipment.Instance.Printer = p;
					PrintChequeCommand.Print = PrintByCommand;
					ClientMQ.Instance.Send(EventCreator.Printer, (EventType)code2, null);
					initialized = true;
				}
				else
				{
					Logs.Printer.Warning("Не инициализировали принтер. {0}", printerSettings.Name);
					initialized = false;
				}
			}
			catch (Exception)
			{
			}
			finally
			{
				if (!initialized)
					ApplicationConfig.Instance.Dictionaries.ClearType24();
			}

			return initialized;
		}

		/// <summary>
		/// Ready reports H_103 from the controller. Any state except Ready and SpecialState also
		/// clears dictionary type 24, which is the same rule InitPrinter applies on failure.
		/// </summary>
		internal static void SendPrinterStatus(PrinterStatus status, string message = null)
		{
			var printerIsReady = status == PrinterStatus.Ready;
			if (printerIsReady)
			{
				ClientMQ.Instance.Send(EventCreator.Controller, EventType.H_103, null);
			}
			else
			{
				ClientMQ.Instance.Send(EventCreator.Printer, (EventType)status, message);
			}

			if(status != PrinterStatus.SpecialState && !printerIsReady)
				ApplicationConfig.Instance.Dictionaries.ClearType24();
		}

		public static bool PrintByCommand(string receipt)
		{
			if (Equipment.Instance.Printer != null)
			{
				var status = Equipment.Instance.Printer.PrintReceipt(new Cheque { Text = receipt });
				switch (status)
				{
					case PrinterStatus.Ready:
						ClientMQ.Instance.Send(EventCreator.Controller, EventType.H_103, null);
						return true;
					case PrinterStatus.SpecialState:
						ClientMQ.Instance.Send(EventCreator.Printer, EventType.Pr_304, "при друкуванні");
						return true;
					case PrinterStatus.OutOfPaper:
						ClientMQ.Instance.Send(EventCreator.Printer, EventType.Pr_302, null);
						return false;
					default:
						ClientMQ.Instance.Send(EventCreator.Printer, EventType.Pr_306, "при друкуванні");
						return false;
				}
			}

			return false;
		}

		#endregion

		#region Другое

		/// <summary>
		/// Saves the point data, then on the advertisement page moves to SettingItemPrice right
		/// away; elsewhere it only sets FinanceBlocked.
		/// </summary>
		public static void VerifyBalance_BlockPayments()
		{
			if (InterfaceSettings.CurentPage == InterfacePage.SettingItemPrice) return;
			TotalStorage.Instance.SettingsData.Store(ApplicationConfig.Instance.Point);
			if (InterfaceSettings.CurentPage == InterfacePage.Advertisement)
				InterfaceSettings.SetCurentPage(InterfacePage.SettingItemPrice, null);
			else VerifyBalance.FinanceBlocked = true;
		}

		/// <summary>
		/// Reports hardware to the server and handles low disk space. The free-space count is in
		/// megabytes, parsed only when the text ends with "M", and defaults to 200. Under 100 it
		/// deletes zip logs (except Payments), old clicks, today's payment data, backups,
		/// screenshots and advertisement files. Under 4 the kiosk is blocked. From 4 to 9 CronTab
		/// keeps polling free space.
		/// </summary>
		internal static void SendHardwareInfo()
		{
			int count = 200;

			var hw = new Hardware();
			hw.Screen = (byte)Microsoft.Xna.Framework.Graphics.GraphicsAdapter.Adapters.Count;
			try
			{
				var fs = GettingHardwareInfo.Instance.GetFreeSpace().Trim();

				if (!String.IsNullOrEmpty(fs) && fs.EndsWith("M"))
				{
					count = GettingHardwareInfo.Instance.ParceFreeSpace(fs);
					if (count < 100)
					{
						Mediator.ErrorTranslatorViaTelegram.Instance.OnBugReportHandler((byte)NotificationMessages.NotEnoghtFreeSpaceForHardware, String.Format("На диске осталось места {0}", fs), string.Empty);
						var parent = Directory.GetParent(LogTypeDirectory.GetFullDirectory(LogType.Updater));
						foreach (var dir in parent.GetDirectories())
						{
							if(dir.Name == "Payments") continue;
							foreach (var file in dir.GetFiles())
							{
								if (file.Extension == ".zip") file.Delete();
							}
						}
						TotalStorage.Instance.ClickScreen.RemoveClickButton(DateTime.Now.AddDays(-100));

						// Removes stored payments up to the current time, so this frees space at
						// the cost of local payment history.
						TotalStorage.Instance.PaymentsData.Remove(DateTime.Now);

						var files = Directory.GetFiles(ApplicationConfig.Instance.WorkDir + "/../Data/BackUp");
						foreach (var s in files)
						{
							File.Delete(s);
						}
						var filesSs = Directory.GetFiles(ApplicationConfig.Instance.SsDir);
						foreach (var s in filesSs)
						{
							File.Delete(s);
						}
						var filesAd = Directory.GetFiles(ApplicationConfig.Instance.WorkDir + "/Content/Advertisement");
						foreach (var s in filesAd)
						{
							File.Delete(s);
						}
					}
				}

				hw.FS = fs;
				if (Equipment.Instance.Printer != null)
				{
					hw.PP = Equipment.Instance.Printer.GetPrinterName();
					hw.PPort = Equipment.Instance.Printer.Port;
					hw.PB = Equipment.Instance.Printer.CurrentSpeed;
				}
				else
				{
					hw.PP = "";
					hw.PPort = "";
					hw.PB = 0;
				}

				if (Equipment.Instance.Validator != null)
				{
					hw.VPort = Equipment.Instance.Validator.Port;
					hw.VS = Equipment.Instance.Validator.GetValidatorName() + '/' +
					        Equipment.Instance.Validator.GetModel();
					hw.VP = Equipment.Instance.Validator.GetType().Name;
					Mediator.Common.UpdateClientKey();
				}
				else
				{
					hw.VP = "";
					hw.VS = "";
					hw.VPort = "";
				}

				if(ClientMQ.Instance != null) ClientMQ.Instance.Send(EventCreator.Central_Server, EventType.S_1501, hw);
			}
			catch(Exception e)
			{
				Logs.AppError.Warning(e.ToString());
			}

			Func<int> getFreeSpace = null;
			if (count < 10)
			{
				if (count < 4)
				{
					var parameters = new Dictionary<string, object>(1);
					parameters.Add("privateDescription", "Недостатньо вільного місця на диску");
					InterfaceSettings.SetCurentPage(InterfacePage.Emoney, parameters);
				}
				else getFreeSpace = () => GettingHardwareInfo.Instance.ParceFreeSpace(GettingHardwareInfo.Instance.GetFreeSpace().Trim());
			}

			LoadingPerformanceComputerCommand.Action = GettingHardwareResource.SendEvent;

			CronTab.Instance.Start(getFreeSpace, GettingHardwareResource.SendEvent, Equipment.Instance.CoffeeCooker != null ? SendCoffeeTemperature : (Action)null);
			CronTab.Instance.OnHdError += Mediator.ErrorTranslatorViaTelegram.Instance.OnBugReportHandler;
		}

		private static void SendCoffeeTemperature()
		{
			try
			{
				if (Equipment.Instance.CoffeeCooker != null)
				{
					int temp = Equipment.Instance.CoffeeCooker.GetTemperature();
					ClientMQ.Instance.Send(EventCreator.CoffeeCooker, EventType.Coff_838, "температура " + temp.ToString());
				}
			}
			catch (Exception e)
			{
				ClientMQ.Instance.Send(EventCreator.CoffeeCooker, EventType.Coff_835, "Не вдалося визначити температуру");
				Equipment.Instance.CoffeeCooker = null;
				Logs.Coffee.Error(e.ToString());
			}

		}

		public static void OwnDispose()
		{
			Logs.Main.Info("Освобождаем устройства");
			SupportConnection.Dispose();
			if (Equipment.Instance != null)
			{
				Equipment.Instance.StopValidator();
				Equipment.Instance.Validator?.Dispose();
				Equipment.Instance.Validator = null;
				Equipment.Instance.Printer?.Dispose();
				Equipment.Instance.NfcReader?.Dispose();
				Equipment.Instance.CoinAcceptor?.Dispose();
				Equipment.Instance.CoffeeCooker?.Dispose();
			}

			if (ApplicationConfig.Instance != null && ApplicationConfig.Instance.OtherSettings != null && ApplicationConfig.Instance.OtherSettings.ModemWatchdogManager != null && ApplicationConfig.Instance.OtherSettings.ModemWatchdogManager.Watchdog != null)
				ApplicationConfig.Instance.OtherSettings.ModemWatchdogManager.Watchdog.Dispose();

			ExecuteDepositionTask.Instance?.Stop();
			ExecuteDepositedPayments.Instance?.Stop();
		}

		/// <summary>
		/// Startup maintenance: recipients, offline dictionaries, promo, slides, version check,
		/// serial-port count change, pending settings upload, log cleanup, Debug log pruning and
		/// terms of service.
		/// </summary>
		internal static void CheckAdditional()
		{
			VerifyBalance.BeginVerify();

			if (!Directory.Exists(ApplicationConfig.Instance.WorkDir + "/../Data/Remote"))
				Directory.CreateDirectory(ApplicationConfig.Instance.WorkDir + "/../Data/Remote");

			if (ApplicationConfig.Instance.OS.ToLower().StartsWith("arch", StringComparison.Ordinal)) DetectTouch();

			var list = new List<long>();
			var dictionaryNames = new Dictionary<string, string>(20);

			var existsDictionaryIds = TotalStorage.Instance.AdditionalDictionariesData.GetExistingDictionaries();

			foreach (var section in ApplicationConfig.Instance.Dictionaries.Dictionary.Items)
			{
				if (ApplicationConfig.Instance.Dictionaries.GetRecipient(section.Id) == null) list.Add(section.Id);

				foreach (var item in section.InputFields)
				{
					if (item.Dictionary != null && !item.Dictionary.IsOnline &&
					    !existsDictionaryIds.Contains(item.Dictionary.DictionaryId))
					{
                        var nameTable = item.Dictionary.DictionaryId.ToString();
                        if (!dictionaryNames.ContainsKey(nameTable))
                            dictionaryNames.Add(nameTable, null);
                    }
				}
			}

			if (list.Count > 0) Loader.Instance.LoadRecipientList(list.ToArray());

			DownloadAdditionalDictionaries(dictionaryNames);

			Promo = Loader.Instance.LoadPromoInfo();

			if (ApplicationConfig.Instance.OtherSettings.UseScreenSaver &&
			    TotalStorage.Instance.ShowAdvertisingData.CountAllSlides() > 0)
				Loader.Instance.CheckSlidesInFileSystem();

			CheckNewVersion();

			SetSerialData serialData = null;

			try
			{
				serialData = TotalStorage.Instance.SettingsData.Load<SetSerialData>();
				var count = GetCountSerial();
				if (serialData.PortsCount != count)
				{
					ClientMQ.Instance.Send(EventCreator.Controller, EventType.A_160,
					                       "Кількість послідовних портів змінилось. Було " +
					                       serialData.PortsCount + ", стало " + count);
					serialData.PortsCount = count;
					TotalStorage.Instance.SettingsData.Store(serialData);
				}
			}
			catch (ObjectNotFoundException)
			{
				serialData = new SetSerialData();
				serialData.PortsCount = GetCountSerial();
				TotalStorage.Instance.SettingsData.Store(serialData);
			}

			if (File.Exists(ApplicationConfig.Instance.WorkDir + Path.DirectorySeparatorChar + "UploadSettings"))
			{
				SendSettings(false);
				File.Delete(ApplicationConfig.Instance.WorkDir + Path.DirectorySeparatorChar + "UploadSettings");
			}

			if (!Directory.Exists(ApplicationConfig.Instance.WorkDir + Path.DirectorySeparatorChar + "Logs/Printer"))
				Directory.CreateDirectory(ApplicationConfig.Instance.WorkDir + Path.DirectorySeparatorChar +
				                          "Logs/Printer");

			var currentIncass =
				new DirectoryInfo(ApplicationConfig.Instance.WorkDir + Path.DirectorySeparatorChar + "Logs/DBLogs");
			var currentPrinter =
				new DirectoryInfo(ApplicationConfig.Instance.WorkDir + Path.DirectorySeparatorChar + "Logs/Printer");

			if (currentIncass.GetFiles().Count(x => x.Extension == ".log") >
			    ApplicationConfig.Instance.OtherSettings.LogsCleaning.Period ||
			    currentPrinter.GetFiles().Count(x => x.Extension == ".log") >
			    ApplicationConfig.Instance.OtherSettings.LogsCleaning.Period)
			{
				// Log cleanup starts after a 1-minute delay and runs under a configured timeout in
				// minutes; on timeout the thread is aborted (on .NET, where Thread.Abort throws, it
				// is left to finish in the background) and the A_150 event reports the timeout.
				Thread.Sleep(60000);
				Logs.Main.Info("Запускаем чистку логов");
				var result = string.Empty;
				var task = new Thread(() => { result = NetworkCommons.CleanLogs(); })
				           {
					           IsBackground = true,
					           Name = Thread.CurrentThread.Name + "/t_187"
				           };
				task.Start();
				task.Join(TimeSpan.FromMinutes(ApplicationConfig.Instance.OtherSettings.LogsCleaning.Timeout));
				if (task.IsAlive)
				{
#if NETFRAMEWORK
					task.Abort();
#endif
					result = "Чищення логів було перервано за таймаутом";
				}

				ClientMQ.Instance.Send(EventCreator.Controller, EventType.A_150, result);
			}

			if (ApplicationConfig.Instance.OtherSettings != null && ApplicationConfig.Instance.OtherSettings.NeedCheckTouch &&
			    ApplicationConfig.Instance.OtherSettings.HoursWithoutMouseMoving > 0)
			{
				new Thread(CheckTouch)
				{
					IsBackground = true,
					Name = Thread.CurrentThread.Name + "/t_145"
				}.Start();

			}

			var directoryCur = new DirectoryInfo(ApplicationConfig.Instance.WorkDir + Path.DirectorySeparatorChar + "Logs/Debug");
			var filesCurr = directoryCur.GetFiles();
			if (filesCurr.Length > 0)
			{
				foreach (var file in filesCurr)
				{
					DateTime dateCreation;
					// Debug log names are expected to start with yyyyMMdd. Inserting "-" at 6 and
					// then at 4 gives yyyy-MM-dd, for example "20240105" becomes "2024-01-05".
					// Unparsable names and files older than 5 days are deleted.
					if (file.Name.Split('.')[0].Length < 6 || !DateTime.TryParse(file.Name.Split('.')[0].Insert(6, "-").Insert(4, "-"),
					                       out dateCreation) || DateTime.Now.AddDays(-5) > dateCreation)
						File.Delete(file.FullName);
				}
			}

			var billingProtocol = new BillingProtocol();
			string hashTermOfService = null;

			try
			{
				hashTermOfService = TotalStorage.Instance.SettingsData.Load<TermsOfServices>().Hash;
			}
			catch (ObjectNotFoundException) {}
			catch (Exception e) {
				Logs.AppError.Warning(e.ToString());
			}

			var termsOfService = billingProtocol.LoadTermsOfService(hashTermOfService);

			if (termsOfService != null && termsOfService.Pages != null && termsOfService.Pages.Any())
			{
				TotalStorage.Instance.SettingsData.Store(termsOfService);
				PanelTermsOfServices.Instance.OfferPages = termsOfService.Pages;
			}
		}

		internal static void SendSettings(bool onlyCreateTask)
		{
			if (onlyCreateTask)
			{
				TotalStorage.Instance.TaskData.Store(DepositionTask.CreateObject<DepositedSending>(DepositedSending.Instance,
				                                                                 "DepositedSendSettings", new object[]{}, TaskType.Normal));
			}
			else if (!DepositedSending.Instance.DepositedSendSettings())
				TotalStorage.Instance.TaskData.Store(DepositionTask.CreateObject<DepositedSending>(DepositedSending.Instance,
				                                                                 "DepositedSendSettings", new object[] { }, TaskType.Normal));
		}

		/// <summary>
		/// Counts /dev/ttyS* ports that setserial does not report as unknown. The result is
		/// returned as the command's text, or null if it printed nothing.
		/// </summary>
		private static string GetCountSerial()
		{
			string count = null;
			Helper.SystemCommand("/bin/bash", "-c \"setserial -g /dev/ttyS* | grep -v grep | grep -vc unknown\"",
			                          null, true, false, (sender, e) =>
			                                             {
				                                             if (!string.IsNullOrEmpty(e.Data)) count = e.Data;
			                                             }, out _, true);

			return count;
		}

		/// <summary>
		/// Определение тачскрина и отправка его названия на сервер.
		/// </summary>
		private static void DetectTouch()
		{
			try
			{
				string touch = null;
				Helper.SystemCommand("xinput_calibrator", "--list", null, true, false, (sender, e) =>
				{
					if(!string.IsNullOrEmpty(e.Data))
					{
						var values = e.Data.Split('"');
						if (values.Length > 1)
							touch = values[1];
						else Logs.AppError.Warning("На команду xinput_calibrator --list получен ответ " + e.Data);
					}
				}, out var r, true);

				if(!string.IsNullOrEmpty(touch))
				{
					string deviceStr = null;
					using (var reader = new StreamReader("/proc/bus/input/devices"))
					{
						while (true)
						{
							var line = reader.ReadLine();
							if (line == null)
								break;

							if (line.Contains(touch) && deviceStr != null)
							{
								string[] values = deviceStr.Trim().Split(' ');
								touch += " " + string.Join(" ", values, 2, values.Length - 2);
								break;
							}

							deviceStr = line;
						}
					}

					if(touch != null) ClientMQ.Instance.Send(EventCreator.Controller, EventType.A_132, touch);
				}
			}
			catch (Exception e)
			{
				ClientMQ.Instance.Send(EventCreator.Controller, EventType.A_132, e.Message);
				Logs.AppError.Warning(e.ToString());
			}
		}

		private static void DownloadAdditionalDictionaries(Dictionary<string, string> list)
		{
			var threadName = Thread.CurrentThread.Name;

			System.Threading.Tasks.Task.Run(() => {
                try
                {
                    Thread.CurrentThread.SetName(threadName + "/t_3");
                    // Obsolete dictionaries are merged into the missing ones; an existing key
                    // keeps its null table name.
                    TotalStorage.Instance.AdditionalDictionariesData.GetObsoleteDictionaries(out uint[] dictionaryIds, out string[] dictionaryTables);
                    for (uint i = 0; i < dictionaryIds.Length; i++)
                    {
                        if (!list.ContainsKey(dictionaryIds[i].ToString())) list.Add(dictionaryIds[i].ToString(), dictionaryTables[i]);
                    }
                    if (list.Count > 0)
                        ClientMQ.AddAnyCommand(CommandType.LoadAdditionalDictionary, list);
                }
                catch (Exception e)
                {
                    Logs.AppError.Warning(e.ToString());
                }
			});
		}

		/// <summary>
		/// Returns the ports of the active modem connection (and reserve one) only for a remote
		/// modem network; otherwise, or on any error, it returns null.
		/// </summary>
		private static string[] GetModemPorts()
		{
			if (ApplicationConfig.Instance.NetworkSettings.Type == NetworkInterface.RemoteModem)
			{
				try
				{
					if (!ApplicationConfig.Instance.NetworkSettings.Use2modems)
					{
						return new[]
						       {
							       NetworkConfig.GetLastUsedPort(ApplicationConfig.Instance.NetworkSettings.UsedConnection
							                                                      .NameConnection)
						       };
					}

					return new[]
					       {
						       NetworkConfig.GetLastUsedPort(ApplicationConfig.Instance.NetworkSettings.UsedConnection
						                                                      .NameConnection),
						       NetworkConfig.GetLastUsedPort(ApplicationConfig.Instance.NetworkSettings
						                                                      .UsedReservedConnection
						                                                      .NameConnection),
					       };
				}
				catch (Exception)
				{
				}
			}

			return null;
		}

		#endregion

		#region Проверка и загрузка новой версии ПО

		internal static void ShowMessageBoxAboutNewSoftWare()
		{
			if (_newVersionDetected)
			{
				MessageBox.ShowModal(SharedElements.MessageBoxTitle, _textVersionUpdating, new[] {"Оновити", "Не зараз"},
				                     UpdateSoftWare);
				_newVersionDetected = false;
			}
		}

		internal static void CheckNewVersion()
		{
			string majorVersion = null;
			long fileSize = 0;
			try
			{
                var request = "?repository=stable" + "&current_version=" + ApplicationConfig.Instance.Point.Version;

                var result = ServiceServer.Instance.CheckFile("/updater/new-version", request);
                majorVersion = result.Item1;
                fileSize = result.Item2;
            }
			catch (Exception e)
			{
				Logs.Updater.Info("Не удалось связаться с сервером обновления {0}", e);
			}

			if (fileSize > 0)
			{
				// Converts bytes to MB, for example 5242880 gives 5.00.
				var size = fileSize / 1024f / 1024f;
				_textVersionUpdating = $"Є нова версія {majorVersion} програми,\nзагальний розмір {size.ToCurrencyString()} Mб.\nОновити?";
				_newVersionDetected = true;
			}
		}

		/// <summary>
		/// Button 0 ("Оновити") queues the update; any other button reports that staff declined.
		/// </summary>
		private static void UpdateSoftWare(byte action)
		{
			InterfaceSettings.SetCurentPage(InterfacePage.Advertisement, null);
			if (action == 0) ClientMQ.AddAnyCommand(CommandType.Update);
			else ClientMQ.Instance.Send(EventCreator.Controller, EventType.A_117, "Обслуговуючий персонал відхилив пропозицію оновитись");
		}

		internal static void ShowExistNewVersionSoftWare()
		{
			ShowMessageBoxAboutNewSoftWare();
		}

		#endregion

		internal static string FormatCheque(string text)
		{
			return text.TextBlockLeftAlign(390, Fonts.OpenSans10);
		}

		internal static void SetIdent(InputField inputField, bool isCheckBoxChecked, string detail)
		{
			// A single & is used, so IsOpenedSession is evaluated even when the checkbox is false;
			// the result is the same as with &&.
			if (!PersonalPaymentLogic.IsOpenedSession & isCheckBoxChecked &&
			    inputField.FieldType == DetailType.PhoneNumber && ulong.TryParse(detail, out ulong ident) && ident != 0)
			{
				PaymentProvider.CurrentPayment.Ident = ident;
			}
		}

		/// <summary>
		/// Card payment. The amount is sent in kopecks (12.34 gives 1234) with currency code "980",
		/// and CurentTime is set to 300 so the screen does not time out. The result list holds
		/// "key^value" lines. Success needs a positive "amount". On timeout, a "receipt" line
		/// rethrows a TimeoutException carrying the transaction id so the caller can reconcile.
		/// </summary>
		internal static bool PayViaPos(decimal requestedAmount, Dictionary<string, object> posParametres, out string receipt, string profile, string logName, string chequeId)
		{
			// The uint cast drops fractions of a kopeck.
			var requestedAmountString = (uint)(requestedAmount * 100);
			var errorCode = string.Empty;
			receipt = string.Empty;
			CurentTime = 300;
			// The validator is stopped so cash cannot be inserted while the card transaction runs.
			Equipment.Instance.StopValidator();

			var result = new List<string>();
			var posStatus = false;
				
			try
			{
				posStatus = Equipment.Instance.PosTerminal.Pay(result, requestedAmountString, "980", logName, profile);
			}
			catch (TimeoutException)
			{
				foreach (var item in result)
				{
					if(!item.Contains("^")) continue;
					if (item.Contains("receipt"))
					{
						var tmp = item.Split('^');
						Logs.Payments.Info("Операция прервалась по таймауту. Получили идентификатор транзакции {0}", tmp[1]);
						throw new TimeoutException(tmp[1]);
					}
				}
				throw;
			}
			catch (InvalidOperationException)
			{
				throw;
			}
			catch(Exception e)
			{
				Logs.PosTerminal.Warning(e.ToString());
			}
				
			Logs.Payments.Info("Проверяем результат платежа");
			if (posStatus)
			{
				var threadName = Thread.CurrentThread.Name;
				System.Threading.Tasks.Task.Run(() => { try { Thread.CurrentThread.SetName(threadName + "/t_4"); CheckQuestionnaire(); } catch (Exception e) { Logs.AppError.Warning(e.ToString()); }});

				decimal amount = 0;
				foreach (var item in result)
				{
					try {
						if(!item.Contains("^")) continue;
						var tmp = item.Split('^');
						Logs.Payments.Info(item);
						switch (tmp[0])
						{
							case "amount":
								posParametres.Add("Amount", Convert.ToInt32(tmp[1]));
								amount = (decimal) Convert.ToInt32(tmp[1])/100;
								break;
							case "currency":
								posParametres.Add("Currency", Convert.ToInt32(tmp[1]));
								break;
							case "receipt":
								posParametres.Add("TransactionId", Convert.ToInt32(tmp[1]));
								break;
							case "trans_rcpt":
								posParametres.Add("TransactionReceipt", Convert.ToInt32(tmp[1]));
								break;
							case "rrn":
								posParametres.Add("TransactionCode", Convert.ToInt64(tmp[1]));
								break;
							case "approval":
								posParametres.Add("TransactionApproval", tmp[1]);
								break;
							case "date_time":
								// The timestamp is expected as yyyyMMddHHmmss. Inserting right to
								// left keeps earlier positions valid, for example "20240105123045"
								// becomes "2024-01-05 12:30:45".
								tmp[1] = tmp[1].Insert(12, ":");
								tmp[1] = tmp[1].Insert(10, ":");
								tmp[1] = tmp[1].Insert(8, " ");
								tmp[1] = tmp[1].Insert(6, "-");
								tmp[1] = tmp[1].Insert(4, "-");
								posParametres.Add("DateTime", tmp[1]);
								break;
							case "merchant_id":
								posParametres.Add("MerchantId", tmp[1]);
								break;
							case "terminal_id":
								posParametres.Add("TerminalId", tmp[1]);
								break;
							case "card_pan":
								posParametres.Add("Card", tmp[1]);
								break;
							case "print":
								if (tmp.Length != 2 || String.IsNullOrEmpty(tmp[1])) break;
								if(tmp[1].ToLower().Contains("квитанцiя-касира"))
								{
									var cheqArray = tmp[1].Split('\n');
									var tmp1 = new StringBuilder(tmp[1].Length);
									foreach (var str in cheqArray)
									{
										if (str.ToLower().Contains("квитанцiя-касира")) break;
										tmp1.Append(str);
										tmp1.Append('\n');
									}
								}
								break;
						}
					}
					catch (Exception e)
					{
						Logs.AppError.Warning(e.ToString());
					}
				}

				if(amount > 0)
				{
					Logs.Payments.Debug("Оплата успешна");
					return true;
				}
			}
			else
			{
				// On a declined payment, the terminal's printed slip is returned and printed with
				// the cheque id. Slips of 3 characters or fewer are ignored.
				var res = result.FirstOrDefault(x => x.ToLower().Contains("print^"));
				if (!string.IsNullOrEmpty(res))
				{
					var parts = res.Split('^');
					if (parts.Length == 2 && parts[1].Length > 3)
					{
						receipt = parts[1];
						new Thread(() =>
						           {
							           try
							           {
								           Print(parts[1] + "\nКвитанція на переказ коштів: " + chequeId);
							           }
							           catch (Exception e)
							           {
								           Logs.AppError.Warning(e.ToString());
							           }
						           })
						{
							IsBackground = true,
							Name = Thread.CurrentThread.Name + "/t_146"
						}.Start();
					}
				}
			}
			return false;
		}


		/// <summary>
		/// Checks the cursor once a minute. Moves of 10 px or less count as still. After
		/// HoursWithoutMouseMoving*60 still minutes, a reboot is requested. The start point
		/// (-100,-100) makes the first reading count as movement.
		/// </summary>
		internal static void CheckTouch()
		{
			int countMin = 0;
			var lastPos = new Point(-100, -100);
			while (true)
			{
				try
				{
					var cur = InputManager.Instance.GetMousePosition();
					if (Math.Abs(cur.X - lastPos.X) > 10 || Math.Abs(cur.Y - lastPos.Y) > 10)
					{
						lastPos = cur;
						countMin = 0;
					}
					else if (++countMin >= ApplicationConfig.Instance.OtherSettings.HoursWithoutMouseMoving*60)
					{
						ClientMQ.AddCommandReboot("застывания курсора мыши");
						return;
					}

					Thread.Sleep(60000);
				}
				catch (ThreadAbortException e)
				{
					Logs.AppError.Warning(e.ToShortString());
				}
				catch (Exception e)
				{
					Logs.AppError.Warning(e.ToString());
				}
			}
		}

		/// <summary>
		/// Drops the pending questionnaire unless it targets one of the current cheque ids, whether
		/// from the basket, the bundle or the single payment.
		/// </summary>
		internal static void CheckQuestionnaire()
		{
			if (Questionnaire.Instance.Requests != null)
			{
				var payments = new List<long>();
				if (PaymentLogicBasket.IsOpenedBasket && PaymentLogicBasket.GetBasket().Payments.Length > 0)
				{
					for (var i = 0; i < PaymentLogicBasket.GetBasket().Payments.Length; i++)
					{
						if (PaymentLogicBasket.GetBasket().Payments[i] is PaymentsBundle)
						{
							var paymentReduced = (PaymentLogicBasket.GetBasket().Payments[i] as PaymentsBundle);
							for (var j = 0; j < paymentReduced.Payments.Length; j++)
							{
								var id = Convert.ToInt64(paymentReduced.Payments[j].ChequeId);
								if (!payments.Contains(id)) payments.Add(id);
							}
						}
						else
						{
							var id = Convert.ToInt64(((PaymentReduced) PaymentLogicBasket.GetBasket().Payments[i]).ChequeId);
							if (!payments.Contains(id)) payments.Add(id);
						}
					}


					for (var i = 0; i < Questionnaire.Instance.ChequesId.Length; i++)
						if (payments.Contains(Questionnaire.Instance.ChequesId[i])) return;
				}
				else
				{
					if (PaymentProvider.CurrentPayment.PaymentsBundle == null)
					{
						if (Questionnaire.Instance.ChequesId.Contains(Convert.ToInt64(PaymentProvider.CurrentPayment.Cheque)))
							return;
					}
					else
					{
						for (var i = 0; i < PaymentProvider.CurrentPayment.PaymentsBundle.Payments.Length; i++)
						{
							var id = Convert.ToInt64(PaymentProvider.CurrentPayment.PaymentsBundle.Payments[i].ChequeId);
							if (!payments.Contains(id)) payments.Add(id);
						}

						for (var i = 0; i < Questionnaire.Instance.ChequesId.Length; i++)
							if (payments.Contains(Questionnaire.Instance.ChequesId[i])) return;
					}
				}

				Questionnaire.Instance.Requests = null;
				Logs.Main.Info("Опросник удален");
			}
		}

		/// <summary>
		/// The last line after the final '\n' is dropped before printing. If the status is unknown,
		/// the printer is reinitialised and the print retried once.
		/// </summary>
		private static void Print(string text)
		{
			var arr = text.Split('\n');
			text = string.Join("\n", arr, 0, arr.Length - 1);

			if (Equipment.Instance.Printer != null)
			{
				var code = Equipment.Instance.Printer.PrintReceipt(new Cheque {Text = text});
				switch (code)
				{
					case PrinterStatus.Ready:
					case PrinterStatus.OutOfPaper:
					case PrinterStatus.SpecialState:
						Commons.SendPrinterStatus(code, "при друкуванні");
						break;
					default:
						if (Commons.InitPrinter())
						{
							code = Equipment.Instance.Printer.PrintReceipt(new Cheque {Text = text});
							switch (code)
							{
								case PrinterStatus.Ready:
								case PrinterStatus.OutOfPaper:
								case PrinterStatus.SpecialState:
									Commons.SendPrinterStatus(code, "при друкуванні");
									break;
								default:
									Commons.SendPrinterStatus(PrinterStatus.OtherError, "при друкуванні");
									break;
							}
						}

						break;
				}
			}
		}
		/// <summary>
		/// Runs at low priority. It waits out remote control and loading, waits up to 250 s for the
		/// logo list, checks local logos against stored MD5 values, and downloads missing or
		/// damaged ones in up to 5 rounds 5 minutes apart.
		/// </summary>
		internal static void VerifyLogo()
		{
			try
			{
				Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
				while (SupportConnection.State == ConnectionStates.RemoteControl || InterfaceSettings.CurentPage == InterfacePage.Loading) Thread.Sleep(5000);

				byte counter = 0;
				while (LoaderTextureFont.FilesLogo == null && counter++ < 250)
				{
					Thread.Sleep(1000);
				}
				Logs.Main.Info("Проверка наличия логотипов");
				var list = new List<string>();
				string[] imagesFromDir = null;
				bool needAddInfoAboutImages = false;
				var dic = ApplicationConfig.Instance.Dictionaries.Dictionary;
				List<string> damagedFiles = new List<string>();


				try
				{
					ImagesInfo[] images = null;
					ImgHotlinkInfo[] imgHotlink = null;
					try
					{
						images = TotalStorage.Instance.SettingsData.Load<ImagesInfo[]>();
					}
					catch (ObjectNotFoundException) { }
					try
					{
						imgHotlink = TotalStorage.Instance.SettingsData.Load<ImgHotlinkInfo[]>();
					}
					catch (ObjectNotFoundException) { }

					if (images != null || imgHotlink != null)
					{
						var md5 = new MD5CryptoServiceProvider();
						var temp = new List<string>();
						foreach (var file in LoaderTextureFont.FilesLogo)
						{
							string md5TestingFile = null;
							// Names with parentheses are checked against hotlink image hashes, and
							// all others against "<name>.zip" entries. Files without a known hash
							// count as present.
							if (imgHotlink != null && file.Contains('(') && file.Contains(')'))
							{
								var tempX = imgHotlink.FirstOrDefault(x => x.Image == file);
								if (tempX != null && !string.IsNullOrEmpty(tempX.Md5)) md5TestingFile = tempX.Md5;
							}
							else if (images != null)
							{
								var tempX = images.FirstOrDefault(x => x.Image == file + ".zip");
								if (tempX != null && !string.IsNullOrEmpty(tempX.Md5)) md5TestingFile = tempX.Md5;
							}

							if (!string.IsNullOrEmpty(md5TestingFile))
							{
								var fileBytes = new List<byte>(20000);
								try
								{
									// The hash covers the three .xnb variants concatenated in
									// Items1, 2, 3 order. A missing variant is skipped, which
									// yields a different hash and marks the logo damaged.
									fileBytes.AddRange(File.ReadAllBytes("Content/Items1/" + file + ".xnb"));
									fileBytes.AddRange(File.ReadAllBytes("Content/Items2/" + file + ".xnb"));
									fileBytes.AddRange(File.ReadAllBytes("Content/Items3/" + file + ".xnb"));
								}
								catch (Exception e)
								{
									Logs.AppError.Warning("Не удалось прочитать файл " + file + ".xnb на жестком диске" + e);
								}
								var array = md5.ComputeHash(fileBytes.ToArray());
								// Stored Md5 values are compared as Base64 of the raw digest, not
								// hex.
								var md5File = Convert.ToBase64String(array);
								if (md5File == md5TestingFile)
									temp.Add(file);
								else
								{
									Logs.Updater.Debug("Логотип "+ file + " имеет неверную контрольную сумму");
									damagedFiles.Add(file);
								}
							}
							else temp.Add(file);
						}

						imagesFromDir = temp.ToArray();
						needAddInfoAboutImages = true;
					}
				}
				catch (Exception e)
				{
					Logs.AppError.Warning(e.ToString());
					imagesFromDir = LoaderTextureFont.FilesLogo;
				}

				if (imagesFromDir == null) imagesFromDir = LoaderTextureFont.FilesLogo;


				AddImg(list, imagesFromDir, "mobile");
				AddImg(list, imagesFromDir, "anypay");
				for (short i = 0; i < ApplicationConfig.Instance.Hotlinks.Items.Count(); i++)
				{
					var img = ApplicationConfig.Instance.Hotlinks.Items.ElementAt(i).Image;
					if (!string.IsNullOrEmpty(img))
					{
						AddImg(list, imagesFromDir, img);
						continue;
					}

					switch (ApplicationConfig.Instance.Hotlinks.Items.ElementAt(i).Type)
					{
						case HotlinkType.Item:
							var item = ApplicationConfig.Instance.Dictionaries.GetItem((int) ApplicationConfig.Instance.Hotlinks.Items.ElementAt(i).Id);
							if (item != null)
								AddImg(list, imagesFromDir, item.Image);
							break;
						case HotlinkType.Operator:
							var op = ApplicationConfig.Instance.Dictionaries.Dictionary.Operators.SingleOrDefault(x => x.Id == ApplicationConfig.Instance.Hotlinks.Items.ElementAt(i).Id);
							if (op != null)
								AddImg(list, imagesFromDir, op.Image);
							break;
						case HotlinkType.Service:
							var serv = ApplicationConfig.Instance.Dictionaries.Dictionary.Services.SingleOrDefault(x => x.Id == ApplicationConfig.Instance.Hotlinks.Items.ElementAt(i).Id);
							if(serv != null)
								AddImg(list, imagesFromDir, serv.Image);
							break;
					}
				}
				for (short i = 0; i < dic.Groups.Count(); i++)
				{
					var img = dic.Groups.ElementAt(i).Image;
					// Group images with a path keep only the second segment for the local check
					// but are requested by their full name.
					if(img.Contains("/")) img = img.Split('/')[1];
					if (imagesFromDir.All(x => x != img))
					{
						if (!list.Contains(img))
							list.Add(dic.Groups.ElementAt(i).Image);
					}
				}

				for (short i = 0; i < dic.Operators.Count(); i++)
				{
					var operator1 = dic.Operators.ElementAt(i);
					if (operator1.ImageGroup != null)
						AddImg(list, imagesFromDir, operator1.ImageGroup.Images);
					else
					{
						var img = operator1.Image;
						AddImg(list, imagesFromDir, img);
					}
				}
				for (short i = 0; i < dic.Services.Count(); i++)
				{
					var service = dic.Services.ElementAt(i);
					if (service.ImageGroup != null)
						AddImg(list, imagesFromDir, service.ImageGroup.Images);
					else
					{
						var img = service.Image;
						AddImg(list, imagesFromDir, img);
					}
				}
				for (short i = 0; i < dic.Items.Count(); i++)
				{
					var item = dic.Items.ElementAt(i);
					if (item.ImageGroup != null)
						AddImg(list, imagesFromDir, item.ImageGroup.Images);
					else
					{
						var img = dic.Items.ToArray()[i].Image;
						AddImg(list, imagesFromDir, img);
					}
				}

				foreach (var item in dic.ChangeItems)
				{
					foreach (var subItem in item.Items)
					{
						var img = subItem.Image;
						AddImg(list, imagesFromDir, img);
					}
				}

				foreach (var s in damagedFiles)
				{
					AddImg(list, imagesFromDir, s);
				}				

				if (list.Count == 0) return;

				if (ClientMQ.Instance != null) ClientMQ.Instance.Send(EventCreator.Controller, EventType.A_130, null);

				//пять попыток по пять минут
				for (byte counter2 = 0; counter2 < 5; counter2++)
				{
					var ds = Loader.Instance.DownloadsFiles(list.ToArray(), LoaderTextureFont.AddDownloadedFile);
					// Stored hashes are removed after the first download round, so the next run
					// treats all logos as unhashed.
					if(needAddInfoAboutImages)
					{
						TotalStorage.Instance.SettingsData.Remove("ImagesInfo[]");
						TotalStorage.Instance.SettingsData.Remove("ImgHotlinkInfo[]");
					}
					// Removing at index and stepping back keeps the loop from skipping the next
					// element.
					for (var index = 0; index < list.Count; index++)
					{
						var tmp = ds.SingleOrDefault(x => x == list[index]);

						if (!string.IsNullOrEmpty(tmp))
						{
							list.RemoveAt(index);
							index--;
						}
						else Logs.Main.Info("Нет логотипа " + list[index]);
					}

					if (list.Count == 0)
					{
						break;
					}

					Thread.Sleep(5 * 60 * 1000);
				}

				if (list.Count > 0)
					ClientMQ.Instance.Send(EventCreator.Controller, EventType.A_111, "Відсутні логотипи: " + string.Join(", ", list.ToArray()));
			}
			catch (ThreadAbortException e)
			{
				Logs.AppError.Warning(e.ToShortString());
			}
			catch (Exception e)
			{
				Logs.AppError.Error(e.ToString());
			}
		}

		/// <summary>
		/// Queues a logo not found locally, without duplicates. Empty names or names containing
		/// newlines are only logged.
		/// </summary>
		private static void AddImg(List<string> list, string[] imagesFromDir, string imgFromDB)
		{
			if (imagesFromDir.All(x => x != imgFromDB))
			{
				if(String.IsNullOrEmpty(imgFromDB) || imgFromDB.Contains('\n')) Logs.Updater.Warning("Указан логотип с подозрительным названием " + imgFromDB);
				else if (!list.Contains(imgFromDB)) list.Add(imgFromDB);
			}
		}

		private static void AddImg(List<string> list, string[] imagesFromDir, string[] imgFromDB)
		{
			for (byte jj = 0; jj < imgFromDB.Length; jj++)
			{
				AddImg(list, imagesFromDir, imgFromDB[jj]);
			}
		}

		/// <summary>
		/// Подставляет символы реквизита на места '*' и '?' в маске
		/// </summary>
		/// <param name="detail">Реквизит</param>
		/// <param name="mask">Маска</param>
		/// <returns></returns>
		internal static string CoverByMask(this string detail, string mask)
		{
			byte j = 0;
			byte i = 0;
			while (i < mask.Length)
			{
				if (mask[i] == detail[j])
				{
					++j;
				}
                else if (mask[i] == '*' || mask[i] == '?')
                {
                    mask = mask.Remove(i, 1).Insert(i, detail[j].ToString());
                    ++j;
                }
                ++i;
            }
			return mask;
		}
		/// <summary>
		/// Shows the line containing "дмови:" and the line after it; the match must not be the last
		/// line.
		/// </summary>
		internal static void ShowMessageBoxAboutForbidenPosPay(string receipt)
		{
			var arr = receipt.Split('\n');
			var message = string.Empty;
			for (byte i = 0; i < arr.Length; i++)
			{
				if (arr[i].Contains("дмови:"))
				{
					message = arr[i] + "\n" + arr[i + 1];
					break;
				}
			}
			MessageBox.ShowModal("~POS-ТЕРМІНАЛ", message, MessageBoxButtons.OK, null, 15000);
		}

		/// <summary>
		/// Pays the basket on a background thread. Washes start, coffee tasks run for fully paid
		/// cheques, and PaymentLogicBasket.Pay waits up to 16 s before a failed credit is queued
		/// for later. With needAdditionalOperations, bonuses, the personal-cabinet offer and the
		/// questionnaire run in parallel. Whichever side finishes last moves to the result page,
		/// using the paymentTransfered and paralelOperationIsDone flags.
		/// </summary>
		internal static void PayBasket(bool needAdditionalOperations)
		{
			var basketCopy = PaymentLogicBasket.GetBasket();
			var paymentTransfered = false;
			var paralelOperationIsDone = false;
			new Thread(() =>
			{
				try
				{
					var id = basketCopy.PackageId;
					var cheques = new List<string>(3);
					for (var i = 0; i < basketCopy.Payments.Length; i++)
					{
						if (basketCopy.Payments[i] is PaymentReduced)
						{
							var payment = (basketCopy.Payments[i] as PaymentReduced);
							var item = ApplicationConfig.Instance.Dictionaries.GetItem(payment.ItemId);
							if (item != null)
								StartWashing(item.Types);

							if (payment.PayAmount >= payment.DesiredAmount)
								cheques.Add(payment.ChequeId);
						}
						else if (basketCopy.Payments[i] is PaymentsBundle)
						{
							var paymentsBundle = (basketCopy.Payments[i] as PaymentsBundle);
							foreach (var payment in paymentsBundle.Payments)
							{
								if (payment.PayAmount >= payment.DesiredAmount)
									cheques.Add(payment.ChequeId);
							}
						}
					}

					RunHardwareTasks(cheques);

					if(!needAdditionalOperations) WaitPay(15);

					var thread = new Thread(() =>
					{
						var result = PaymentLogicBasket.Pay();
						if (result.Answer == PaymentAgregateAnswerType.NoCredited)
						{
							Logs.Payments.Info("Корзина платежей {0} добавлена на допроводку", id);
							ExecuteDepositedPaymentsBasket.Instance.Enqueue(basketCopy);
						}
						else Logs.Payments.Info("Корзина платежей {0} проведена успешно <Commons.RunPayBasket()>", id);
					})
					{
						IsBackground = true,
						Name = Thread.CurrentThread.Name + "/t_147"
					};
					thread.Start();
					// After 16 s the flow continues even if Pay is still running; the result page
					// does not wait longer.
					thread.Join(16000);
					paymentTransfered = true;
					if (paralelOperationIsDone) ToNextPage();
				}
				catch (Exception e)
				{
					NetworkCommons.SendBug(e, true, "Ошибка при проведения платежа");
				}
			})
			{
				IsBackground = true,
				Name = Thread.CurrentThread.Name + "/t_148"
			}.Start();
			if (needAdditionalOperations)
			{
				var threadName = Thread.CurrentThread.Name;
				System.Threading.Tasks.Task.Run(() =>
				{
					try
					{
						Thread.CurrentThread.SetName(threadName + "/t_5");
						var needPersonalPayment = false;
						for (var i = 0; i < basketCopy.Payments.Length; i++)
						{
							if (!Terminal.Mediator.Common.Instance.IsNonSuitableItems((basketCopy.Payments[i].ConvertToPayment(basketCopy).ItemId)))
							{
								needPersonalPayment = true;
								break;
							}
						}

						var dict = GetAdditionalAccountAfterPay(basketCopy.Clone());

						bool authorizedByFinace = false;
						foreach (var key in dict.Keys)
						{
							foreach (var value in dict[key])
							{
								if (value.PageName != null && value.PageName.Any() && value.Type == AdditionalAcountType.Finance) AuthorizationAPI.Instance.Bonus(value, Convert.ToUInt32(key), string.Empty, out authorizedByFinace);
							}
						}

						if (!PersonalPaymentLogic.IsOpenedSession & needPersonalPayment && !ApplicationConfig.Instance.OtherSettings.DontOfferAddPaymentToPersonal && PaymentLogicBasket.GetBasket().Ident == 0 && !authorizedByFinace)
							AuthorizationAPI.Instance.AddPaymentToPersonalCabinet();
						if (Questionnaire.Instance.Requests != null)
						{
							InterfaceSettings.SetCurentPage(InterfacePage.Questionnaire, null);
						}
						else
						{
							paralelOperationIsDone = true;
							if (InterfaceSettings.CurentPage == InterfacePage.FinishPartOfPayment)
							{
								if (!paymentTransfered) WaitPay(15);
								else InterfaceSettings.SetCurentPage(InterfacePage.PayResult, basketCopy);
							}
							else
							{
								if (!paymentTransfered) WaitPay(15);
								else ToNextPage();
							}
						}
					}
					catch (Exception e)
					{
						Logs.AppError.Warning(e.ToString());
					}
				});
			}
		}

		/// <summary>
		/// Same two-sided flow as PayBasket for a single payment. Additional operations are kept
		/// only if something is left to offer (a personal-cabinet offer or a questionnaire) or
		/// there are "afterPay" accounts above the amount threshold.
		/// </summary>
		internal static void PayOrdinaryPayment(bool needAdditionalOperations)
		{
			var ident = PaymentProvider.CurrentPayment.Ident;
			var paymentTransfered = false;
			var paralelOperationIsDone = false;
			var accounts = PaymentProvider.CurrentPayment.AdditionalAccountsGet.Where(arg => arg.Condition != null && arg.Condition.Display == "afterPay" &&
			                                                                                 PaymentProvider.CurrentPayment.TotalAmount > arg.Condition.FundsAmountMore).ToArray();

            if (needAdditionalOperations)
			{
				needAdditionalOperations = !((PersonalPaymentLogic.IsOpenedSession ||
				                             Terminal.Mediator.Common.Instance.IsNonSuitableItems(PaymentProvider.Item.Id) ||
				                             ApplicationConfig.Instance.OtherSettings.DontOfferAddPaymentToPersonal || ident != 0) &&
				                            Questionnaire.Instance.Requests == null) || accounts.Any();
            }
			new Thread(() =>
			{
				try
				{
					var payment = PaymentProvider.PaymentLogic;
					// Cash payments, and card payments that also took notes, wait 3 s extra before
					// crediting.
					if (PaymentProvider.PaymentLogic.GetCurrentPayment().POS == null ||
					    PaymentProvider.PaymentLogic.GetCurrentPayment().Nominals.Count > 0)
					{
						if (!needAdditionalOperations) WaitPay(18);
						Thread.Sleep(3000);
					}
					else if (!needAdditionalOperations) WaitPay(15);

					var cheques = new List<string>();
					var currentPayment = PaymentProvider.PaymentLogic.GetCurrentPayment();
					if (currentPayment.PaymentsBundle != null)
					{
						foreach (var payment1 in currentPayment.PaymentsBundle.Payments)
						{
							if (payment1.PayAmount >= payment1.DesiredAmount)
								cheques.Add(payment1.ChequeId);
						}
					}
					else if (currentPayment.AmountToCredited >= currentPayment.DesiredAmount) cheques.Add(currentPayment.Cheque);

					RunHardwareTasks(cheques);

					StartWashing(PaymentProvider.Item.Types);

					var thread = new Thread(delegate()
					{
						try
						{
							var result = payment.Pay();
							if (result.Answer == PaymentAgregateAnswerType.NoCredited)
								ExecuteDepositedPayments.Instance.Enqueue(payment.GetCurrentPayment());
							else Logs.Payments.Info("Платеж {0} проведен успешно", payment.GetCurrentPayment().Cheque);
						}
						catch (Exception e)
						{
							NetworkCommons.SendBug(e, true, "Ошибка при проведения платежа");
						}
					})
					{
						IsBackground = true,
						Name = Thread.CurrentThread.Name + "/t_149"
					};
					thread.Start();
					thread.Join(16000);
					paymentTransfered = true;
					if (paralelOperationIsDone) ToNextPage();
				}
				catch (ThreadAbortException e)
				{
					Logs.AppError.Warning(e.ToString());
				}
				catch (Exception e)
				{
					NetworkCommons.SendBug(e, true, "Ошибка проведения платежа");
				}
			})
			{
				IsBackground = true,
				Name = Thread.CurrentThread.Name + "/t_151"
			}.Start();

			if (needAdditionalOperations)
			{
				var authorizedByFinance = false;
				if (accounts.Any())
				{
                    foreach (var value in accounts)
                    {
                        if(value.Type == AdditionalAcountType.Finance) AuthorizationAPI.Instance.Bonus(value, Convert.ToUInt32(PaymentProvider.CurrentPayment.Cheque), LastMobileNumber, out authorizedByFinance);
                    }
				}

				if (!PersonalPaymentLogic.IsOpenedSession && !Terminal.Mediator.Common.Instance.IsNonSuitableItems(PaymentProvider.Item.Id) &&
				    !ApplicationConfig.Instance.OtherSettings.DontOfferAddPaymentToPersonal && ident == 0 && !authorizedByFinance)
					AuthorizationAPI.Instance.AddPaymentToPersonalCabinet();
				if (Questionnaire.Instance.Requests != null)
				{
					InterfaceSettings.SetCurentPage(InterfacePage.Questionnaire, null);
				}
				else
				{
					paralelOperationIsDone = true;
					if (InterfaceSettings.CurentPage == InterfacePage.FinishPartOfPayment)
					{
						if (paymentTransfered) InterfaceSettings.SetCurentPage(InterfacePage.PayResult, null);
						else WaitPay(15);
					}
					else
					{
						if (!paymentTransfered) WaitPay(15);
						else ToNextPage();
					}
				}
			}
		}

		/// <summary>
		/// Synchronized so both sides of a payment cannot switch pages at once. It only acts on the
		/// Waiting page, and the 1 s sleep holds the lock while the new page settles.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		private static void ToNextPage()
		{
			if (InterfaceSettings.CurentPage == InterfacePage.Waiting)
			{
				InterfaceSettings.SetCurentPage(InterfacePage.PayResult,
				                                PaymentLogicBasket.IsOpenedBasket
					                                ? PaymentLogicBasket.GetBasket()
					                                : null);
				Thread.Sleep(1000);
			}
		}

		/// <summary>
		/// Shows the waiting page unless the result is already showing. It polls every 0.5 s for up
		/// to the given number of seconds until both the basket and the payment report closed, then
		/// shows the result if still waiting for payment.
		/// </summary>
		internal static void WaitPay(byte seconds)
		{
			if (InterfaceSettings.CurentPage != InterfacePage.PayResult)
			{
				var p = new Dictionary<string, object>(1);
				p.Add("title", "~Проведення платежу");
				p.Add("waitingType", WaitingType.WaitResultPayment);
				InterfaceSettings.SetCurentPage(InterfacePage.Waiting, p);
			}
			else return;

			new Thread(() =>
			{
				try
				{
					for (byte count = 0; count < seconds*2; count++)
					{
						Thread.Sleep(500);
						if (PaymentLogicBasket.IsBasketTransfered && PaymentProvider.PaymentLogic.IsPaymentClosed)
						{
							break;
						}
					}

					if (InterfaceSettings.CurentPage == InterfacePage.Waiting && Waiting.Instance.ForPay)
						InterfaceSettings.SetCurentPage(InterfacePage.PayResult,
						                                PaymentLogicBasket.IsOpenedBasket
							                                ? PaymentLogicBasket.GetBasket()
							                                : null);
				}
				catch (Exception e)
				{
					Logs.AppError.Debug(e.ToString());
				}
			})
			{
				IsBackground = true,
				Name = Thread.CurrentThread.Name + "/t_152"
			}.Start();
		}

		/// <summary>
		/// Runs the queued hardware task for each fully paid cheque once. Item type 25 cooks coffee
		/// using two byte command arguments. Any result other than Coff_830 disables the coffee
		/// machine until re-init.
		/// </summary>
		private static void RunHardwareTasks(List<string> cheques)
		{
			if (PaymentProvider.QueueHardwareTask.Any())
			{
				new Thread(() =>
				{
					try
					{
						while (PaymentProvider.QueueHardwareTask.Any())
						{
							var hardwareTask = PaymentProvider.QueueHardwareTask.Dequeue();
							if (cheques.Contains(hardwareTask.CheckId))
							{
								cheques.Remove(hardwareTask.CheckId);
								var item = ApplicationConfig.Instance.Dictionaries.GetItem(hardwareTask.ItemId);
								if (item != null)
								{
									var res = EventType.Coff_835;
									try
									{
										if (item.Types.Contains((short)ItemType.Coffee))
										{
											res = Equipment.Instance.CoffeeCooker.CookCoffee(byte.Parse(hardwareTask.Commands[0], NumberStyles.Integer),
											                                                 byte.Parse(hardwareTask.Commands[1],
											                                                            NumberStyles.Integer));
										}
									}
									catch (Exception e)
									{
										Logs.AppError.Warning(e.ToString());
									}
									ClientMQ.Instance.Send(EventCreator.CoffeeCooker, res, null);
									if (res != EventType.Coff_830) Equipment.Instance.CoffeeCooker = null;
								}
							}
						}
					}
					catch (Exception e)
					{
						Logs.AppError.Warning(e.ToString());
					}
				})
				{
					IsBackground = true,
					Name = Thread.CurrentThread.Name + "/t_153"
				}.Start();
			}
		}

		/// <summary>
		/// Up to 3 tries; CurentTime is refreshed to 60 after each failed try. The result of the
		/// last try is returned.
		/// </summary>
		internal static DiiaLink GetDiiaLink(uint[] chequeId = null)
		{
			Preloader.Instance.Show("~ОТРИМАННЯ ПОСИЛАННЯ");

			DiiaLink result = null;

			var protocol = new BillingProtocol();
			for (byte i = 0; i < 3; i++)
			{
				result = protocol.GetDiiaLink(chequeId);
				if (result != null && result.Result == PaymentStatus.OperationIsSuccess)
				{
					break;
				}

				CurentTime = 60;
			}

			if (result.Result == PaymentStatus.Unavailable) result.Description = "~Не вдалося з'єднатись з сервером, спробуйте пізніше".GetTextForKeyAndCurrentLang();

			return result;
		}

		internal static void DiiaStatusResultWorker(DiiaStatus diiaStatus)
		{
			string description;
			switch (diiaStatus.Result)
			{
				case PaymentStatus.Ok:
					if (diiaStatus.Cheques != null && diiaStatus.Cheques.Length == 1)
						description = diiaStatus.Description.Replace("{MaxPayAmount}",
						                                            diiaStatus.Cheques[0].MaxPayAmount
						                                                     .ToCurrencyString());
					else description = diiaStatus.Description;

					MessageBox.ShowModal("~УСПІХ!", description, MessageBoxButtons.OK, null, 15000);

                    if (diiaStatus.AdditionalAccounts != null && diiaStatus.AdditionalAccounts.Any())
					{
						FillAdditionalAccounts(diiaStatus.AdditionalAccounts);
						AdditionalAccount.UniteAdditionalAcounts(PaymentProvider.CurrentPayment.AdditionalAccountsGet, diiaStatus.AdditionalAccounts);
					}

					break;
				case PaymentStatus.Rejected:
					if (!string.IsNullOrEmpty(diiaStatus.Description))
					{
						MessageBox.ShowModal(SharedElements.MessageBoxTitle, diiaStatus.Description, MessageBoxButtons.OK, null, 10000);
						if (InterfaceSettings.CurentPage == InterfacePage.Authorization)
						{
							if(PaymentProvider.Item.Types.Contains((short)2) && !PaymentProvider.Item.Types.Contains((short)4)) InterfaceSettings.SetCurentPage(InterfacePage.EnterDataForPay, null);
							else InterfaceSettings.SetCurentPage(InterfacePage.Advertisement, null);
						}
					}

					break;
				case PaymentStatus.Failure:
					if (!string.IsNullOrEmpty(diiaStatus.Description)) MessageBox.ShowModal(SharedElements.MessageBoxTitle, diiaStatus.Description, MessageBoxButtons.OK, null, 10000);
					break;
				case PaymentStatus.Unavailable:
					MessageBox.ShowModal(SharedElements.MessageBoxTitle, "~Через проблеми з мережею не вдалося виконати верифікацію", MessageBoxButtons.OK, null, 15000);
					break;
				default:
					MessageBox.ShowModal(SharedElements.MessageBoxTitle, "~Трапилась непередбачена помилка", MessageBoxButtons.OK, null, 15000);
					break;
			}
		}

		internal static void SelectFoundService(AccountsReceivedForFoundItems accountsReceivedForFoundItem)
		{
			var item = ApplicationConfig.Instance.Dictionaries.GetItem((int) accountsReceivedForFoundItem.ItemId);
			if (item == null)
			{
				MessageBox.Show(SharedElements.MessageBoxTitle, "~За введеними даними нічого не знайдено", MessageBoxButtons.OK, null, 10000);
				return;
			}

			EnterData.Instance.ClearCurrentRecipient();

			Details.Clear();
			PaymentProvider.Item = item;
			PaymentProvider.CurrentPayment = new Terminal.Entities.Payment();
			PaymentProvider.CurrentPayment.ItemId = (int) accountsReceivedForFoundItem.ItemId;
			PaymentProvider.CurrentPayment.Created = DateTime.Now;
			if (PersonalPaymentLogic.IsOpenedSession)
			{
				PaymentProvider.CurrentPayment.Ident = PersonalPaymentLogic.Ident;
				PaymentProvider.CurrentPayment.Type = PaymentType.FinanceServersShowFromLocalFromLocalKeyboard;
			}
			EnterData.Instance.SetPersonalPayment(accountsReceivedForFoundItem.Accounts);
			EnterData.Instance.SkipAndVariantsAccount = new SkipAndAccountsVariants
			                                            {
				                                            Skip = accountsReceivedForFoundItem.Skip, Accounts = accountsReceivedForFoundItem.Accounts
			                                            };
			EnterData.Instance.CurrentRequisite = 0;
			// Skips at most one leading requisite. If that reaches the end of the input fields,
			// the contract check runs instead of opening the data-entry page.
			if (EnterData.Instance.SkipAndVariantsAccount != null && EnterData.Instance.SkipAndVariantsAccount.Skip != null)
			{
				while (true)
				{
					if (EnterData.Instance.SkipAndVariantsAccount.Skip.Contains(EnterData.Instance.CurrentRequisite)) EnterData.Instance.CurrentRequisite++;

					if (PaymentProvider.Item.InputFields.Count() == EnterData.Instance.CurrentRequisite)
					{
						EnterData.Instance.RunCheckContract();
						return;
					}
					break;
				}
			}

			InterfaceSettings.SetCurentPage(InterfacePage.EnterDataForPay, null);
		}

		#region Прием по NFC

		internal static void StartNfcReader(DetailType detailType)
		{
			if(Equipment.Instance.NfcReader != null)
			{
				new Thread(() =>
				           {
					           try
					           {
						           // the worker reads only while its page is current: wait for the page being switched to (the menu starts this in Initialize)
						           InterfaceSettings.IsCurrentPageTheSame(InterfaceSettings.InitializingPage);
						           switch (detailType)
						           {
							           case DetailType.MasterPass:
							           case DetailType.Payment:
							           case DetailType.Card:
							           case DetailType.InternalCard:
								           Equipment.Instance.NfcReader.BeginReadCard();
								           break;
							           case DetailType.Ticket:
								           Equipment.Instance.NfcReader.BeginReadSportLife();
								           break;
						           }
					           }
					           catch (Exception e)
					           {
						           Logs.AppError.Warning(e.ToString());
					           }
				           })
				{
					IsBackground = true,
					Name = Thread.CurrentThread.Name + "/t_154"
				}.Start();
			}
		}

		#endregion


		/// <summary>
		/// Для финансовых дополнительных реквизитов, значения которых нужно отобразить на экране после оплаты
		/// </summary>
		public static Dictionary<string, AdditionalAccount[]> GetAdditionalAccountAfterPay(PaymentsInBasket payments)
		{
			// Keyed by cheque id. Only reduced payments whose desired amount exceeds the account's
			// FundsAmountMore threshold with Display "afterPay" are included; bundles are ignored.
			var accounts = new Dictionary<string, AdditionalAccount[]>(5);

			for (var i = 0; i < payments.Payments.Length; i++)
			{
				if (payments.Payments[i] is PaymentReduced)
				{
					var payment = (payments.Payments[i] as PaymentReduced);
					if (payment.AdditionalAccountsGet != null)
					{
						var tmp = payment.AdditionalAccountsGet
						                 .Where(arg => arg.Condition != null && arg.Condition.Display == "afterPay" &&
						                               payment.DesiredAmount >
						                               arg.Condition.FundsAmountMore).ToArray();
						if (tmp.Any()) accounts.Add(payment.ChequeId, tmp);
					}
				}
			}

			return accounts;
		}

		internal static void GetTalon(int itemId)
		{
			if (Equipment.Instance.Printer != null)
			{
				Preloader.Instance.Show();
				var status = Equipment.Instance.Printer.GetStatus();

				if (status == PrinterStatus.SpecialState || status == PrinterStatus.Ready)
				{
					new Thread(() =>
					           {
						           try
						           {
							           var printerStatus = Equipment.Instance.Printer.GetStatus();
							           if (printerStatus == PrinterStatus.Ready || printerStatus == PrinterStatus.SpecialState)
							           {
								           if (_protocolJson == null) _protocolJson = new BillingProtocol();
								           LoadTalonResponce result = null;
								           // Up to 3 requests; only Unavailable or a null reply
								           // triggers a retry.
								           for (byte i = 0; i < 3; i++)
								           {
									           result = _protocolJson.LoadTalon(itemId);
									           if (result != null && result.Result != PaymentStatus.Unavailable)
									           {
										           break;
									           }
								           }

								           if (result != null)
								           {
									           if (result.Result == PaymentStatus.Ok)
									           {
										           // Short talons are padded with blank lines to the
										           // printer's MinHeight, about half before and the
										           // rest after. For example, 4 lines with MinHeight 10
										           // gives 3 before and 3 after.
										           var resultCount = result.Talon.Count(x => x == '\n');
										           if (resultCount < Equipment.Instance.Printer.MinHeight)
										           {
											           var res = new StringBuilder();
											           var count = (Equipment.Instance.Printer.MinHeight - resultCount) / 2;
											           for (var i = 0; i < count; i++)
											           {
													           res.Append("    \n");
											           }
											           res.Append(result.Talon);
											           
											           var i1 = 0;
											           while (resultCount + count + (i1++) < Equipment.Instance.Printer.MinHeight)
											           {
													           res.Append("\n     ");
											           }

											           result.Talon = res.ToString();

										           }
										           printerStatus =
											           Equipment.Instance.Printer.PrintReceipt(new Cheque {Text = result.Talon});
										           if (printerStatus == PrinterStatus.Ready || printerStatus == PrinterStatus.SpecialState)
											           MessageBox.Show(SharedElements.MessageBoxTitle, "~Візьміть талон", MessageBoxButtons.OK, null, 10000);
									           }
									           else
									           {
										           MessageBox.Show(SharedElements.MessageBoxTitle, !string.IsNullOrEmpty(result.AnswerMessage) ? result.AnswerMessage : "~Сервіс тимчасово недоступний", MessageBoxButtons.OK, null, 10000);
									           }
								           }
								           else MessageBox.Show(SharedElements.MessageBoxTitle, "~Сервіс тимчасово недоступний", MessageBoxButtons.OK, null, 10000);
							           }
						           }
						           catch (Exception e)
						           {
							           Logs.AppError.Warning(e.ToString());
						           }
						           finally
						           {
							           Preloader.Instance.Close(true);
						           }
					           })
					{
						IsBackground = true,
						Name = Thread.CurrentThread.Name + "/t_155"
					}.Start();
					return;
				}

				Preloader.Instance.Close(false);
			}

			MessageBox.Show(SharedElements.MessageBoxTitle, "~Неможливо виконати дану операцію так як принтер несправний чи відсутній", MessageBoxButtons.OK, null, 10000);
		}

		/// <summary>
		/// Returns true if the key already existed and was kept, false if it was just added for
		/// every language. Languages without a value fall back to the DefaultLang entry, which must
		/// then be present.
		/// </summary>
		internal static bool TryAddToLang(string key, IEnumerable<Localization> localization, bool removePrevious = false)
		{
			if (localization == null || !localization.Any()) return ControlUtils.KeyExists(key);

			if (removePrevious) ControlUtils.RemoveRecordByKey(key);

			if (!ControlUtils.KeyExists(key))
			{
				var langages = ControlUtils.GetAllLanguages();
				for (var i = 0; i < langages.Length; i++)
				{
					var lang = langages[i];
					var tempValue = localization.FirstOrDefault(x => x.Language == lang);
					if (tempValue == null  || string.IsNullOrEmpty(tempValue.Value)) ControlUtils.AddRecordToLang(lang, key, localization.FirstOrDefault(x => x.Language == ControlUtils.DefaultLang).Value);
					else ControlUtils.AddRecordToLang(lang, key, tempValue.Value);
                }
                return false;
			}

			return true;
		}

		/// <summary>
		/// Order-independent XOR of the values' string hashes. String.GetHashCode is not guaranteed
		/// stable across runtimes, so the result is only comparable within one environment.
		/// </summary>
		internal static string GenerateHash(List<Localization> localizations)
		{
			var hash = 0;
			for (byte j = 0; j < localizations.Count; j++)
			{
				hash ^= localizations[j].Value.GetHashCode();
			}
			return hash.ToString();
		}

		internal static void FillLanguagesForSections()
		{
			if(ApplicationConfig.Instance.Dictionaries.Dictionary.Sections != null && ApplicationConfig.Instance.Dictionaries.Dictionary.Sections.Any())
			{
				foreach (var section in ApplicationConfig.Instance.Dictionaries.Dictionary.Sections)
				{
					Commons.TryAddToLang("~SectionName_" + section.Id, section.Names, true);
				}
			}
		}

		internal static void FillLanguagesForItem(Item item)
		{
			Commons.TryAddToLang("~~ItemName_" + item.Id, item.Names, false);
			if (item.Buttons != null && item.Buttons.Length > 0)
			{
				foreach (var button in item.Buttons)
				{
					TryAddToLang("~~ItemButtons_" + item.Id +
					             "_" + button.Type, button.ButtonNames, false);
				}
			}
			foreach (var inputField in item.InputFields)
			{
				TryAddToLang("~~InputFieldsName_" + item.Id +
				             "_" + inputField.Order, inputField.FieldNames, false);
				TryAddToLang("~~InputFieldsInstruction_" + item.Id +
				             "_" + inputField.Order, inputField.Instructions, false);
				TryAddToLang("~~InputFieldsAccountName_" + item.Id +
				             "_" + inputField.Order, inputField.AccountNames, false);

				if (inputField.ExtendedFields != null)
				{
					foreach (var subInputField in inputField.ExtendedFields)
					{
						TryAddToLang("~~InputFieldsName_" + item.Id +
						             "_" + inputField.Order + "_ExtendedFields_" + subInputField.Order, subInputField.FieldNames, false);
						TryAddToLang("~~InputFieldsInstruction_" + item.Id +
						             "_" + inputField.Order + "_ExtendedFields_" + subInputField.Order, subInputField.Instructions, false);
						TryAddToLang("~~InputFieldsAccountName_" + item.Id +
						             "_" + inputField.Order + "_ExtendedFields_" + subInputField.Order, subInputField.AccountNames, false);
					}
				}
			}
		}

		internal static void FillAdditionalAccounts(AdditionalAccount[] additionalAccounts)
		{
			for (byte i = 0; i < additionalAccounts.Length; i++)
			{
				// Accounts without an id get unique negative-direction ids counting down from
				// 99999999, so their localisation keys do not collide.
				if (additionalAccounts[i].ID == 0) additionalAccounts[i].ID = _additionalAccounts--;
				TryAddToLang("~~AdditionalAccountsTextGet_" + additionalAccounts[i].ID, additionalAccounts[i].Text, false);

                foreach (var inputField in additionalAccounts[i].AccountFields)
				{
					TryAddToLang("~~GottenInputFieldsName_" + additionalAccounts[i].ID +
					             "_" + inputField.Order, inputField.AccountNames, false);
					TryAddToLang("~~GottenInputFieldsInstruction_" + additionalAccounts[i].ID +
					             "_" + inputField.Order, inputField.Instructions, false);
					TryAddToLang("~~GottenInputFieldsAccountName_" + additionalAccounts[i].ID +
					             "_" + inputField.Order, inputField.AccountNames, false);

					if (inputField.ExtendedFields != null)
					{
						foreach (var subInputField in inputField.ExtendedFields)
						{
							TryAddToLang("~~GottenInputFieldsName_" + additionalAccounts[i].ID +
							             "_" + inputField.Order + "_ExtendedFields_" + subInputField.Order, subInputField.AccountNames, false);
							TryAddToLang("~~GottenInputFieldsInstruction_" + additionalAccounts[i].ID +
							             "_" + inputField.Order + "_ExtendedFields_" + subInputField.Order, subInputField.Instructions, false);
							TryAddToLang("~~GottenInputFieldsAccountName_" + additionalAccounts[i].ID +
							             "_" + inputField.Order + "_ExtendedFields_" + subInputField.Order, subInputField.AccountNames, false);
						}
					}
				}
			}
		}

		/// <summary>
		/// Отображает информацию, полученную от сервера через метод GetPaymentResult
		/// </summary>
		internal static void CheckNotifications()
		{
			if (BillingProtocol.Notifications.Any())
			{
				var notificationsToShow = BillingProtocol.Notifications.Where(x => x.Page == InterfaceSettings.CurentPage)
				                                         .ToArray();

				var onConfirmation = false;
				switch (InterfaceSettings.CurentPage)
				{
					case InterfacePage.PayResult:
					case InterfacePage.GetNotifyPartOfPaymentFromCash:
					case InterfacePage.Questionnaire:
						onConfirmation = true;
						break;
				}

				// notificationsToShow is an array copy, so removing from Notifications inside the
				// loop is allowed.
				for (ushort i = 0; i < notificationsToShow.Count(); i++)
				{
					var notification = notificationsToShow.ElementAt(i);

					BillingProtocol.Notifications.Remove(notification);

					if (InterfaceSettings.CurentPage == InterfacePage.Waiting)
					{
						MessageBox.ShowModal(SharedElements.MessageBoxTitle, notification.Message, MessageBoxButtons.OK, null,
						                     notification.Duration*1000);
					}
					else
					{
						if (PaymentLogicBasket.IsOpenedBasket && PaymentLogicBasket.GetBasket().Payments.Length > 0)
						{
							var isConfirmed = false;
							if (notification.CheckId.Contains(","))
							{
								var items = notification.CheckId.Split(',');
								foreach (var iPayment in PaymentLogicBasket.GetBasket().Payments)
								{
									var item = iPayment as PaymentReduced;
									if (item == null) continue;
									if (items.Contains(item.ChequeId) && (!onConfirmation || item.PayAmount + item.CommissionAmount > 0))
									{
										isConfirmed = true;
										break;
									}
								}
							}
							else
							{
								var tempItem =
									PaymentLogicBasket.GetBasket()
									                  .Payments.FirstOrDefault(
										                  x => x is PaymentReduced && ((PaymentReduced) x).ChequeId == notification.CheckId) as
									PaymentReduced;
								if (tempItem == null || (onConfirmation && tempItem.PayAmount + tempItem.CommissionAmount == 0)) continue;
								isConfirmed = true;
							}


							if (!isConfirmed) continue;
						}
						else
						{
							var isConfirmed = false;
							if (notification.CheckId.Contains(","))
							{
								var items = notification.CheckId.Split(',');
								if (items.Contains(PaymentProvider.CurrentPayment.Cheque) &&
								    (!onConfirmation || PaymentProvider.CurrentPayment.AmountToCredited + PaymentProvider.CurrentPayment.CommissionAmount > 0))
									isConfirmed = true;
							}
							else
							{
								if (PaymentProvider.CurrentPayment.Cheque != notification.CheckId ||
								    (onConfirmation && PaymentProvider.CurrentPayment.AmountToCredited + PaymentProvider.CurrentPayment.CommissionAmount == 0)) continue;
								isConfirmed = true;
							}

							if (!isConfirmed) continue;
						}

						MessageBox.ShowModal(SharedElements.MessageBoxTitle, notification.Message, MessageBoxButtons.OK, null,
						                     notification.Duration*1000);
					}
				}
			}
		}

		internal static bool IsAuthorized()
		{
			// Authorisation is needed only when there is no session, no payer id on the payment or
			// basket, and no Diia id. Otherwise the session's ident and code are copied into
			// whichever holder lacks them.
			var need = !PersonalPaymentLogic.IsOpenedSession && string.IsNullOrEmpty(PaymentProvider.CurrentPayment.PayerIdent) && (!PaymentLogicBasket.IsOpenedBasket ||
				string.IsNullOrEmpty(PaymentLogicBasket.GetBasket().PayerIdent)) && BillingProtocol.DiiaId == 0;

			if (!need)
			{
				if (PaymentLogicBasket.IsOpenedBasket && String.IsNullOrEmpty(PaymentLogicBasket.GetBasket().PayerIdent) && PersonalPaymentLogic.IsOpenedSession)
				{
					PaymentLogicBasket.GetBasket().PayerIdent = PersonalPaymentLogic.Ident.ToString();
					PaymentLogicBasket.GetBasket().ConfirmCode = PersonalPaymentLogic.ConfirmCode;
				}
				else if (String.IsNullOrEmpty(PaymentProvider.CurrentPayment.PayerIdent) && PersonalPaymentLogic.IsOpenedSession)
				{
					PaymentProvider.CurrentPayment.PayerIdent = PersonalPaymentLogic.Ident.ToString();
					PaymentProvider.CurrentPayment.ConfirmCode = PersonalPaymentLogic.ConfirmCode;
				}
			}

			return !need;
		}

		internal static void ReturnToBackViaRefuseAuth()
		{
			// Values under 2 mean the screen is about to time out anyway, so no navigation is
			// done.
			if (CurentTime < 2 || CurentTime > 9999999) return;
			var targetPage = InterfacePage.EnterDataForPay;
			if (PaymentProvider.Item.Types.Contains((short)7))
				targetPage = InterfacePage.EnterEmailForGetCheque;
			else if(PaymentProvider.Item.Types.Contains((short)10))
				targetPage = InterfacePage.EnterDataForCash;
			else if (PaymentProvider.Item.Types.Contains((short)4))
			{
				if(PaymentLogicBasket.IsOpenedBasket) PaymentLogicBasket.CloseBasket(false);
				targetPage = InterfacePage.Advertisement;
			}

			InterfaceSettings.SetCurentPage(targetPage, null);
		}

		internal static void StartAuthByPhone(Action actionForSuccess, Action actionForCancel = null,
		                                      Action<ChequeIdsLimit[]> onLimitsChanged = null)
		{
			if (((!PaymentLogicBasket.IsOpenedBasket || String.IsNullOrEmpty(PaymentLogicBasket.GetBasket().PayerIdent)) && !PersonalPaymentLogic.IsOpenedSession && String.IsNullOrEmpty(PaymentProvider.CurrentPayment.PayerIdent)))
			{
				if (PayerAuthorization.Instance.Show(true, GetPhoneNumber(), onLimitsChanged)) actionForSuccess?.Invoke();
				else actionForCancel?.Invoke();
			}
			else if (PaymentLogicBasket.IsOpenedBasket && String.IsNullOrEmpty(PaymentLogicBasket.GetBasket().PayerIdent))
			{
				PaymentLogicBasket.GetBasket().PayerIdent = PersonalPaymentLogic.Ident.ToString();
				PaymentLogicBasket.GetBasket().ConfirmCode = PersonalPaymentLogic.ConfirmCode;
			}
			else if (String.IsNullOrEmpty(PaymentProvider.CurrentPayment.PayerIdent))
			{
				PaymentProvider.CurrentPayment.PayerIdent = PersonalPaymentLogic.Ident.ToString();
				PaymentProvider.CurrentPayment.ConfirmCode = PersonalPaymentLogic.ConfirmCode;
			}
		}

		/// <summary>
		/// A basket takes its numbers from the basket. Otherwise the payment's own phone is used,
		/// then the last phone-type field holding a 12-digit value that starts with "380".
		/// </summary>
		internal static string[] GetPhoneNumber()
		{
			string[] phoneNumbers = null;
			if (Basket.Instance.CountPaymentsInBasket > 0)
				phoneNumbers = Basket.Instance.GetMobileNumber();
			else
			{
				try
				{
					if(!String.IsNullOrEmpty(PaymentProvider.CurrentPayment.UserPhoneNumber))
						phoneNumbers = new []{PaymentProvider.CurrentPayment.UserPhoneNumber};
					else if (PaymentProvider.Item.InputFields.Any(x => x.FieldType == DetailType.PhoneNumber))
					{
						for (var i = 0; i < PaymentProvider.Item.InputFields.Count(); i++)
						{
							if (PaymentProvider.Item.InputFields.ElementAt(i).FieldType == DetailType.PhoneNumber &&
							    PaymentProvider.CurrentPayment.AdditionalIdents[i].Length == 12 &&
							    PaymentProvider.CurrentPayment.AdditionalIdents[i].StartsWith("380", StringComparison.Ordinal) &&
							    long.TryParse(PaymentProvider.CurrentPayment.AdditionalIdents[i], out _))
								phoneNumbers = new[] {PaymentProvider.CurrentPayment.AdditionalIdents[i]};
						}
					}
				}
				catch (Exception e)
				{
					NetworkCommons.SendBug(e, true, "Не вдалось витягнути мобільний номер з платежа");
				}
			}

			return phoneNumbers;
		}

		/// <summary>
		/// Проверяет можно ли оплатить данную услугу единолично, так-как это будет не согласующимся с уже добавленными в корзину платежами. 
		/// </summary>
		internal static bool IsMatchedPayTypeWithBasket(int itemId)
		{
			var isError = false;
			var payType = PayType.Undefined;
			var requestThread = new Thread(() =>
			{
				try
				{
					Preloader.Instance.Show("~Перевірка дозволеного способу оплати");
					var protocol = new BillingProtocol();
					payType = protocol.CheckPayType(itemId);
				}
				catch (ObjectNotFoundException e)
				{
					Logs.AppError.Warning(e.ToString());
					isError = true;
				}
				finally
				{
					Preloader.Instance.Close();
				}
			});
			requestThread.Start();
			requestThread.Join(16 * 3000);
			if (requestThread.IsAlive)
			{
				isError = true;
				// Thread.Abort throws on .NET: there the request ends on its own by its own timeouts.
#if NETFRAMEWORK
				requestThread.Abort();
#endif
			}
			if (isError)
			{
				MessageBox.Show(SharedElements.MessageBoxTitle, "~Не вдалось отримати дані.\nСпробуйте пізніше", MessageBoxButtons.OK, null, 10000);
				return false;
			}

			if (payType != PayType.Common && PaymentLogicBasket.GetBasket().PayMethodAvailable != PayType.Common && PaymentLogicBasket.GetBasket().PayMethodAvailable != PayType.Undefined && !payType.Equals(PaymentLogicBasket.GetBasket().PayMethodAvailable))
			{
				MessageBox.Show(SharedElements.MessageBoxTitle, "~Вибраний сервіс не можна додати в кошик, оплатіть спочатку кошик, потім оплатіть цей сервіс окремо.", MessageBoxButtons.OK, null, 20000);
				return false;
			}


			if (PaymentLogicBasket.GetBasket().PayMethodAvailable == PayType.Pos && (PaymentProvider.Item.Mcc == 0 || !Basket.Instance.IsMatchedMcc(PaymentProvider.Item.Id)))
			{
				MessageBox.Show(SharedElements.MessageBoxTitle, "~Вибраний сервіс не можна додати в кошик, оплатіть спочатку кошик, потім оплатіть цей сервіс окремо.", MessageBoxButtons.OK, null, 20000);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Without POS merchants the package becomes cash-only. Otherwise it keeps items whose MCC
		/// has a merchant. Items with two different merchant MCCs empty the package, because one
		/// card transaction carries one MCC.
		/// </summary>
		internal static void FilterPackage6ByPosPayMethod(Package6 package)
		{
			if (ApplicationConfig.Instance.PosMerchants == null)
			{
				package.PayMethodAvailable = PayType.Cash;
			}
			else
			{
				var items = new List<PartialPayment>(package.Items.Length);
				byte mcc = 0;
				foreach (var item in package.Items)
				{
					var tempItem = ApplicationConfig.Instance.Dictionaries.GetItem((int) item.ItemId);
					if (tempItem == null || tempItem.Mcc == 0)
					{
						continue;
					}

					if (ApplicationConfig.Instance.PosMerchants.Any(x => x.Mcc == tempItem.Mcc))
					{
						var tempItem2 = ApplicationConfig.Instance.PosMerchants.First(x => x.Mcc == tempItem.Mcc).Mcc;
						if (mcc == 0) mcc = tempItem2;
						else if (mcc != tempItem2)
						{
							package.Items = new PartialPayment[0];
							return;
						}

						items.Add(item);
					}
				}

				package.Items = items.ToArray();
			}
		}

		internal static string[] GetCurrentChequeIds(bool forAuth = false)
		{
			if (PaymentLogicBasket.IsOpenedBasket)
			{
				// When residue remains, the basket's reduced payments are returned, except item
				// 1080; otherwise the basket's own id list is used.
				return PaymentLogicBasket.Residue > 0
					       ? PaymentLogicBasket.GetBasket()
					                           .Payments.Where(x =>
					                                           {
						                                           var tmp = x as PaymentReduced;
						                                           return tmp != null && tmp.ItemId != 1080;
					                                           }).Select(x => (x as PaymentReduced).ChequeId)
					                           .ToArray()
					       : Basket.Instance.GetChequeIds();
			}

			if (forAuth && PaymentProvider.CurrentPayment != null && !string.IsNullOrEmpty(PaymentProvider.CurrentPayment.Cheque))
				return new[] {PaymentProvider.CurrentPayment.Cheque};

			return new string[0];
		}

		internal static (string SocialLogin, string SocialToken) GetAuthData()
		{
			if (PaymentLogicBasket.IsOpenedBasket)
				return (PaymentLogicBasket.GetBasket().PayerIdent, PaymentLogicBasket.GetBasket().ConfirmCode);

			if (PaymentProvider.CurrentPayment != null)
				return (PaymentProvider.CurrentPayment.PayerIdent, PaymentProvider.CurrentPayment.ConfirmCode);

			return (null, null);
		}

		/// <summary>
		/// Returns the amount credited to the recipient after commission. It first assumes the
		/// limit can be met; if that needs more cash than was brought, it computes the commission
		/// from the cash brought instead. Zero or negative input is returned as is.
		/// </summary>
		public static decimal CalculateAmount(decimal limitedAmount, Terminal.Entities.Payment payment, decimal bringedAmount)
		{
			if (bringedAmount <= 0) return bringedAmount;

			var commission = CommissionsLogic.Instance.GetCommissionReverse(payment.ItemId,
			                                                                limitedAmount,
			                                                                payment.Created.TimeOfDay.Ticks,
			                                                                payment.Type, false,
			                                                                payment.Commissions, 0);
			if (commission.BringedAmount > bringedAmount)
				commission = CommissionsLogic.Instance.GetCommission(payment.ItemId,
				                                                     bringedAmount,
				                                                     payment.Created.TimeOfDay.Ticks,
				                                                     payment.Type, false,
				                                                     payment.Commissions, 0);

			Logs.Payments.Debug("Source: {0}, CheckId: {1}, PayAmount: {2}, FeeAmount: {3}", bringedAmount, payment.Cheque,
			                    commission.CurrentEnrolment, commission.CurrentAmount);

			return bringedAmount - (commission.CurrentEnrolment + commission.CurrentAmount);
		}
	}
}
