/*
 * Hosts the payment terminal's MonoGame window and wires the rest of the application to it. The
 * constructor sets up the window and back-buffer size and subscribes to screen-change and restart
 * events. LoadContent starts configuration and loading on a background task, then blocks until the
 * configuration is ready and shows the loading screen. The first screen change after that
 * registers every other screen, and the loading screen is then removed. Each frame, Update sends
 * input first to message boxes, then to panels, then to the active screen. RestartApp is the
 * shared exit path, used by the Escape key, the restart event and startup failures.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Terminal.Engine;
using Terminal.Entities;
using Terminal.Logic.LifeCycle;
using Terminal.Logic.Payments;
using Terminal.ManagerApplication;
using Terminal.Mediator;
using Terminal.Provider.Hardware.Monitoring;
using Terminal.Providers.Hardware.BillValidator.CCNet;
using Terminal.Providers.Network;
using Terminal.Providers.Processing;
using Terminal.Providers.Processing.Galmevo;
using Terminal.Providers.Storage;
using Terminal.Service.Loging;
using Terminal.Service.Settings;
using XNA.Controls;
using Point = Microsoft.Xna.Framework.Point;
using Keys = Microsoft.Xna.Framework.Input.Keys;

namespace Terminal.Payment.UI
{
	/// <summary>
	/// A monogame.
	/// </summary>
	public class Monogame : Game
	{
		#region =============================== Переменные ===============================
		/// <summary>
		/// главный объект разметки
		/// </summary>
		private readonly GraphicsDeviceManager _graphics;
		/// <summary>
		/// Set once the loading screen has been removed, so that removal and the loading-time
		/// measurement happen only once.
		/// </summary>
		private bool _appLoadingIsDeleted;
		/// <summary>
		/// Set on the first Escape press so that holding the key does not start more restart tasks.
		/// </summary>
		private bool _exiting;
		/// <summary>
		/// Edge flag for the Up key: each press adds time once, however many frames the key is
		/// held.
		/// </summary>
		private bool _upPressed;

		/// <summary>
		/// Для приемочных тестов
		/// </summary>
		private readonly bool _isTest;
		/// <summary>
		/// Started in the constructor and stopped on the first screen change after loading, so its
		/// elapsed time is the startup duration.
		/// </summary>
		internal static Stopwatch _stopWatch;

		/// <summary>
		/// One-shot action that Draw runs after rendering and then clears.
		/// </summary>
		private Action _restoreSize;
		#endregion

		/// <summary>
		/// Initialize a new instance of <see cref="Monogame"/>.
		/// </summary>
		public Monogame()
		{
			// Timing starts before any other setup so the measured loading time covers the whole
			// startup.
			_stopWatch = new Stopwatch();
			_stopWatch.Start();
			_exiting = false;
			InterfaceSettings.SetCurentPage(InterfacePage.AppLoading, null);
			_graphics = new GraphicsDeviceManager(this);
			Window.AllowUserResizing = true;
			Window.Title = "PaymentSoft";
			_graphics.SynchronizeWithVerticalRetrace = true;
			TargetElapsedTime = TimeSpan.FromMilliseconds(16); // equals 16ms or 60 frames per second
			MaxElapsedTime = TimeSpan.FromMilliseconds(20); // equals 20ms or 50 frames per second
			Window.IsBorderless = true;
			IsFixedTimeStep = true;

			// A missing or unreadable settings file leaves this null. The check below then falls
			// back to the fixed 1280x1024 size.
			OtherSettings otherSettings = null;
			try
			{
				otherSettings = JsonConvert.DeserializeObject<OtherSettings>(File.ReadAllText("ReserveCopies/OtherSettings"));
			}
			catch (Exception e1)
			{
				Logs.AppError.Warning($"Не вдалось отримати налаштування з ReserveCopies/OtherSettings.\nПомилка: {e1}");
			}
			// The configured size is used only if adapting is enabled and both keys exist and are
			// not "0". If either value does not parse as an integer, no preferred size is set at
			// all.
			if (otherSettings?.AdaptToResolution == true && 
			    ConfigurationManager.AppSettings.AllKeys.Contains("width") &&
			    ConfigurationManager.AppSettings.AllKeys.Contains("height") &&
			    ConfigurationManager.AppSettings["width"] != "0" &&
			    ConfigurationManager.AppSettings["height"] != "0")
			{
				var width = ConfigurationManager.AppSettings["width"].Trim();
				var height = ConfigurationManager.AppSettings["height"].Trim();

				if (int.TryParse(width, out var intWidth) && int.TryParse(height, out var intHeight))
				{
					_graphics.PreferredBackBufferHeight = intHeight;
					_graphics.PreferredBackBufferWidth = intWidth;
				}
			}
			else
			{
				_graphics.PreferredBackBufferHeight = 1024;
				_graphics.PreferredBackBufferWidth = 1280;
			}

			Content.RootDirectory = "Content";

			// Every page change goes through InterfaceSettings_OnChangeScreen, and the first such
			// call registers the remaining screens.
			InterfaceSettings.OnChangeScreen += InterfaceSettings_OnChangeScreen;
			Manager.RestartHandler += RestartApp;
		}
		
		/// <summary>
		/// Для приемочного тестирования
		/// </summary>
		public Monogame(bool isTest)
		: this()
		{
			_isTest = isTest;
		}

		/// <summary>
		/// Shared shutdown path. The exit code is stored on Program before exiting, so the caller
		/// can tell a restart from a plain close. Texture disposal errors are ignored so they
		/// cannot stop the exit.
		/// </summary>
		private void RestartApp(int exitCode)
		{
			Program.ExitCode = exitCode;
			try
			{
				ScreenManager.TextureCreator.Dispose();
			}
			catch (Exception)
			{
				//ignore
			}
			// Tells the watchdog process before the game loop stops.
			TcpClientForWatchdog.Send("pay");
			Logs.Main.Info("Перезагружаем программу в Game");
			InputManager.Instance.Exit();
			Exit();
		}

		protected override void Initialize()
		{
			Window.Position = new Point(0, 0);
			Window.TextInput += (sender, e) =>
			{
				// The '^' key creates a "virtualPay" marker file, but only when the test server is
				// selected. The key is then not passed on as text.
				if (e.Character == '^' &&
				    ApplicationConfig.Instance.NetworkSettings.UsedServer == ServerInterface.Test)
				{
					File.Create("virtualPay").Dispose();
					return;
				}
				if(e.Character == '/') return;
				// On the money-entry pages typed characters are dropped, so the keyboard cannot
				// change the amount.
				if (InterfaceSettings.CurentPage == InterfacePage.EnterMoney ||
				    InterfaceSettings.CurentPage == InterfacePage.EnterMoneyForBasket ||
				    InterfaceSettings.CurentPage == InterfacePage.EnterMoneyForExactlyAmount)
					return;
				// Passes on printable ASCII (32–127), backspace (8) and code points above 1039,
				// which include Cyrillic letters. Other control characters are dropped.
				if ((e.Character > 31 && e.Character < 128) || e.Character > 1039 || e.Character == 8)
				{
					EnterData.Instance.Window_TextInput();
					Control.Window_TextInput(sender, e);
				}
			};
			base.Initialize();
		}

		protected override void LoadContent()
		{
			GraphicInstance.Content = Content;
			GraphicInstance.Device = _graphics.GraphicsDevice;
			// The logical window stays 1280x1024 whatever back-buffer size the constructor chose.
			GraphicInstance.Window = new Rectangle(0, 0, 1280, 1024);
			GraphicInstance.SpriteBatch = new SpriteBatch(_graphics.GraphicsDevice);
			GraphicInstance.ServiceProvider = Content.ServiceProvider;
			_graphics.ApplyChanges();
			if(TotalStorage.Instance.ExistsDB)
			{
				TotalStorage.Instance.UpdateDB();
				// A malformed SQLite database is copied to _temp.sqlite and swapped into the Data
				// folder, with the previous file moved to a dated backup. The process is then
				// killed so it starts again on the replaced file.
				TotalStorage.Instance.OnSqliteMalformed += dbName =>
				{
					Logs.AppError.Info("Восстановляем базу данных " + dbName + ". Трассировка: " + Environment.NewLine +
					          Environment.StackTrace);
					if (File.Exists(TotalStorage.Instance.WorkDir + "/_temp.sqlite"))
						File.Delete(TotalStorage.Instance.WorkDir + "/_temp.sqlite");
					File.Copy(TotalStorage.Instance.WorkDir + "/" + dbName + ".sqlite", TotalStorage.Instance.WorkDir + "/_temp.sqlite");
					Thread.Sleep(1000);
					File.Replace(TotalStorage.Instance.WorkDir + "/_temp.sqlite", TotalStorage.Instance.WorkDir + "/../Data/" + dbName + ".sqlite",
						TotalStorage.Instance.WorkDir + "/../Data/BackUp/" + dbName + "_" + DateTime.Now.ToString("yy-MM-dd") + ".sqlite");
					Thread.Sleep(5000);
					Process.GetCurrentProcess().Kill();
				};
				TotalStorage.Instance.OnBugAppear += ErrorTranslatorViaTelegram.Instance.OnBugReportHandler;
				BillingProtocol.OnInvalidArgumentReceived += ErrorTranslatorViaTelegram.Instance.OnBugReportHandler;
				DepositedSending.Instance.OnPosUnforeseenError += ErrorTranslatorViaTelegram.Instance.OnBugReportHandler;
				var threadName = Thread.CurrentThread.Name;
				// Configuration loads off the game thread. The task then polls every 200 ms until
				// a screen is active and only then starts loading. If anything throws, it logs the
				// error and restarts.
				Task.Run(() =>
				{
					try
					{
						// The name is derived from the calling thread's name so that log entries
						// can be traced to this task.
						Thread.CurrentThread.SetName(threadName + "/t_7");
						ApplicationConfig.Instance.Init();
						while(true)
						{
							if (ScreenManager.ActiveScreen != null)
							{
								Thread.Sleep(50);
								AppLoading.Instance.StartLoading();
								break;
							}
							Thread.Sleep(200);
						}

						Commons.GraphicsDeviceManager = _graphics;
					}
					catch (Exception e)
					{
						Logs.AppError.Error(e.ToString());
						RestartApp(0);
					}
				});
			}
			Equipment.Instance.HandlerMessage += HandlerMessage;

			// Without the primary textures and fonts nothing can be drawn, so the app restarts
			// instead of continuing.
			if (!LoaderTextureFont.LoadPrimaryResource())
			{
				Logs.AppError.Error("Ошибка в инициализации ресурсов");
				RestartApp(0);
				return;
			}

			// Blocks the game thread, checking every 200 ms, until the configuration has Point,
			// OtherSettings, PosSettings and Images. The cursor setting and the screens below read
			// them.
			while (true)
			{
				if (ApplicationConfig.Instance != null && ApplicationConfig.Instance.Point != null
														&& ApplicationConfig.Instance.OtherSettings != null
														&& ApplicationConfig.Instance.PosSettings != null
														&& ApplicationConfig.Instance.Images != null)
					break;
				Thread.Sleep(200);
			}
			IsMouseVisible = !ApplicationConfig.Instance.Point.HideCursor;

			// The loading screen is registered alone at first. While the count stays at one,
			// InterfaceSettings_OnChangeScreen treats the next page change as the point to
			// register all other screens.
			ScreenManager.AddScreen(InterfacePage.AppLoading, AppLoading.Instance);
			ScreenManager.Initialize();
			ScreenManager.ChangeScreen(InterfacePage.AppLoading, null);

			Commons.CurentTime = 30000000;
			PrintChequeCommand.CreateCheque = ChequeCreator.Instance.CreateChequeOrdinary;
			// Runs after the constructor has set _isTest, so the acceptance-test constructor
			// always ends up on the test server.
			if (_isTest) ApplicationConfig.Instance.NetworkSettings.UsedServer = ServerInterface.Test;
		}

		/// <summary>
		/// Handles startup results from devices. For the validator, values[0] is a success flag.
		/// For the coin acceptor, it is read only if values has at least one element.
		/// </summary>
		private static void HandlerMessage(TypeLoading typeLoading, params object[] values)
		{
			if (typeLoading == TypeLoading.Validator)
			{
				// Failure is reported only when values[0] is false and no POS terminal exists.
				// Otherwise the code goes on as if cash acceptance is active.
				if (!(bool) values[0] && Equipment.Instance.PosTerminal == null) // устройство не запустилось
				{
					Logs.BillValidator.Info("Купюроприемник не запустился");
					ValidatorLastState lastState;
					// If no stored state exists yet, a new one is created, so the error is always
					// saved with the current time.
					try
					{
						lastState = TotalStorage.Instance.SettingsData.Load<ValidatorLastState>();
					}
					catch (ObjectNotFoundException)
					{
						lastState = new ValidatorLastState();
					}
					lastState.LastState = EventType.Error;
					lastState.TimeLastStatus = DateTime.Now;
					TotalStorage.Instance.SettingsData.Store(lastState);
					if ((Equipment.Instance.Validator as CCNet) == null)
						Commons.Validator_ValidatorDidNotTurnOn();

					// A customer on the waiting page is moved to the offline page. The reason is
					// placed in the layout under "privateDescription".
					if (InterfaceSettings.CurentPage == InterfacePage.Waiting)
					{
						Dictionary<string, object> layout = new Dictionary<string, object>(1);
						layout.Add("privateDescription", "Валідатор не переключився на прийом");
						InterfaceSettings.SetCurentPage(InterfacePage.Offline, layout);
					}

					return;
				}

				EnterMoney.Instance.NoteAccepting = false;
				Commons.IsMoveBanknote = false;
				// The next page depends on the current one. For example, on Error or Authorization
				// with a payment that has no nominals yet, the user is sent to EnterMoney. If
				// nominals already exist, the page stays.
				switch (InterfaceSettings.CurentPage)
				{
					case InterfacePage.Error:
					case InterfacePage.Authorization:
					case InterfacePage.BankAuthorization:
						if (PaymentProvider.CurrentPayment.Nominals == null || !PaymentProvider.CurrentPayment.Nominals.Any())
						{
							InterfaceSettings.SetCurentPage(InterfacePage.EnterMoney, null);
						}
						break;

					case InterfacePage.Waiting:
						if (!Waiting.Instance.ForPay)
							InterfaceSettings.SetCurentPage(InterfacePage.EnterMoney, null);
						break;

					case InterfacePage.ControlMenu:
						Logs.Main.Info("Включили прием лишних денег");
						break;

					case InterfacePage.AdditionalData:
						InterfaceSettings.SetCurentPage(InterfacePage.EnterMoney, null);
						break;

					case InterfacePage.MainMenu:
					case InterfacePage.EnterData:
						break;

					default:
						Logs.Main.Info("Включили прием денег");
						break;
				}
			}

			if (typeLoading == TypeLoading.CoinAcceptor)
			{
				if (values != null && values.Length != 0)
				{
					var res = (bool) values[0];
					if (!res)
					{
						Logs.Main.Info("Монетоприемник не запустился");
						ClientMQ.Instance.Send(EventCreator.Hardware, EventType.MessageWrongChannel32, null);
					}
				}
			}
		}

		/// <summary>
		/// On the first call only the loading screen is registered, so this call runs one-time
		/// setup: it initialises shared state, subscribes to network and hardware events, and
		/// registers every other screen.
		/// </summary>
		private void InterfaceSettings_OnChangeScreen(InterfacePage interfacePage, object obj)
		{
			if (ScreenManager.CountScreens == 1)
			{
				ScreenManager.Init();
				Commons.Initialize();
				BillingProtocol.NetworkError += () =>
				{
					ClientMQ.AddCommandRestart("возникновение ошибки mono");
				};
				// Hardware commands from payment logic are queued on PaymentProvider, not run
				// here.
				PaymentLogic.OnTaskForHardware += (cheque, itemId, commands) =>
				{
					var task = new HardwareTask();
					task.CheckId = cheque;
					task.ItemId = itemId;
					task.Commands = commands;
					PaymentProvider.QueueHardwareTask.Enqueue(task);
				};
				ScreenManager.AddScreen(InterfacePage.MainMenu, MainMenuScreen.Instance);
				ScreenManager.AddScreen(InterfacePage.EnterData, EnterData.Instance);
				ScreenManager.AddScreen(InterfacePage.Waiting, Waiting.Instance);
				ScreenManager.AddScreen(InterfacePage.EnterMoney, EnterMoney.Instance);
				ScreenManager.AddScreen(InterfacePage.EnterMoneyForExactlyAmount, EnterMoneyForExactlyAmount.Instance);
				ScreenManager.AddScreen(InterfacePage.Error, ErrorVerify.Instance);
				ScreenManager.AddScreen(InterfacePage.PrintCheque, PrintCheque.Instance);
				ScreenManager.AddScreen(InterfacePage.Offline, Offline.Instance);
				ScreenManager.AddScreen(InterfacePage.Basket_6, Basket.Instance);
				ScreenManager.AddScreen(InterfacePage.EnterMoneyForBasket, EnterMoneyForBasket.Instance);
				ScreenManager.AddScreen(InterfacePage.ChoicePerson, FindOperator.Instance);
				// This page shares the Offline screen instance.
				ScreenManager.AddScreen(InterfacePage.ChoicePaymentMethodPersonServices, Offline.Instance);
				ScreenManager.AddScreen(InterfacePage.PrintChequeExtended, ExtendedInfo.Instance);
				ScreenManager.AddScreen(InterfacePage.CashCollection, SendIncass.Instance);
				ScreenManager.AddScreen(InterfacePage.PrintLaterCheque, PrintLaterCheque.Instance);
				ScreenManager.AddScreen(InterfacePage.EnterDataExtended, EnterDataExtended.Instance);
				ScreenManager.AddScreen(InterfacePage.AdditionalData, AdditionalData.Instance);
				ScreenManager.AddScreen(InterfacePage.SelectResidue, SelectResidue.Instance);
				ScreenManager.AddScreen(InterfacePage.Questionnaire, Questionnaire.Instance);
				ScreenManager.AddScreen(InterfacePage.Authorization, Authorization.Instance);
				ScreenManager.AddScreen(InterfacePage.EnterDetailsUnited, EnterDetailsUnited.Instance);
				ScreenManager.AddScreen(InterfacePage.ControlMenu, Administrator.Instance);
				ScreenManager.AddScreen(InterfacePage.BankAuthorization, BankAuthorization.Instance);
				ScreenManager.AddScreen(InterfacePage.ScreenSaver, ScreenSaver.Instance);
				ScreenManager.AddScreen(InterfacePage.Game, GamePage.Instance);
				// Contract cancellation starts only for a configured point, meaning Point is
				// present and its Id is non-zero.
				if (ApplicationConfig.Instance.Point != null && ApplicationConfig.Instance.Point.Id != 0)
				{
					CheckContract.StartCreatingCancel();
				}
			}

			ScreenManager.ChangeScreen(interfacePage, obj);

			// After the first switch to a registered page, the loading screen is removed and
			// memory is collected. The whole seconds since construction are stored as LoadingTime,
			// for example 42.7 s becomes 42.
			if (!_appLoadingIsDeleted && ScreenManager.CountScreens > 1)
			{
				_appLoadingIsDeleted = true;
				ScreenManager.RemoveScreen(InterfacePage.AppLoading);
				GC.Collect();
				Commons.LoadingTime = (ushort) _stopWatch.Elapsed.TotalSeconds;
				_stopWatch.Stop();
			}
		}

		protected override void Update(GameTime gameTime)
		{
			// Secondary resources keep loading each frame while no screen is active or the loading
			// screen is not authorising the configurator.
			if (ScreenManager.ActiveScreen == null ||
			    !AppLoading.Instance.AuthorizingConfigurator)
				LoaderTextureFont.LoadSecondaryResource();

			// Input is read only while CurentTime is above 1.
			if (Commons.CurentTime > 1)
				InputManager.Instance.Update(Common.Instance.ResolutionScale);
			var e = Keyboard.GetState();
			if (e.IsKeyDown(Keys.Escape))
			{
				if (!_exiting)
				{
					_exiting = true;
					var threadName = Thread.CurrentThread.Name;
					// The restart runs on a separate task, so Update returns and the game loop is
					// not blocked while the app shuts down.
					Task.Run(() =>
					{
						try
						{
							Thread.CurrentThread.SetName(threadName + "/t_8");
							RestartApp(0);
						}
						catch (Exception e1)
						{
							Logs.AppError.Warning(e1.ToString());
						}
					});
				}
			}
			else if (e.IsKeyDown(Keys.Up))
			{
				if (!_upPressed)
				{
					// Each Up press adds 60 to CurentTime. SessionTime also gets 60 while a basket
					// or personal session is open.
					Commons.CurentTime += 60;
					if (PaymentLogicBasket.IsOpenedBasket || PersonalPaymentLogic.IsOpenedSession)
						Commons.SessionTime += 60;
					_upPressed = true;
				}
			}
			else
			{
				_upPressed = false;
			}

			// Input priority: open message boxes take all clicks, then the two panels, outside the
			// loading page. The screens get input only when the preloader is hidden, or always on
			// ChoicePerson.
			if (MessageBox.ExistsAny())
				MessageBox.ClickInControl();
			else if (InterfaceSettings.CurentPage != InterfacePage.AppLoading &&
			         (Panels.PayerAuthorization.Instance.Visibled || Panels.MbAboutChargingAmount.Instance.Visibled))
			{
				Panels.PayerAuthorization.Instance.ClickInControl();
				Panels.MbAboutChargingAmount.Instance.ClickInControl();
			}
			else if (Preloader.Instance.Visibled == false || InterfaceSettings.CurentPage == InterfacePage.ChoicePerson)
				ScreenManager.Update(gameTime);
			base.Update(gameTime);
		}

		protected override void Draw(GameTime gameTime)
		{
            // The totals are cast to uint and ushort, so the values kept for drawing are whole
            // milliseconds.
            GraphicInstance.TotalMilliseconds = (uint)gameTime.TotalGameTime.TotalMilliseconds;
            GraphicInstance.LastFrameDurationMilliseconds = (ushort)gameTime.ElapsedGameTime.TotalMilliseconds;
            ScreenManager.Draw(gameTime);
            base.Draw(gameTime);
			//Если есть действия на восстановление размера, вызываем и очищаем свойство
			if (_restoreSize != null)
			{
				_restoreSize();
				_restoreSize = null;
			}
        }
    }
}
