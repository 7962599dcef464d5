/*
 * Runs the screen on which a customer pays for every payment in the basket in one go: with
 * banknotes through the validator, by card on the POS terminal, or from an electronic wallet.
 * Initialize resets the screen's state and builds one progress panel per basket entry. In the same
 * pass it chooses the POS merchant profile and decides whether the wallet button appears, then
 * starts the validator or a preset funding mode. Each accepted note goes through ReceiveMoney,
 * which updates the totals and progress panels and calls Pay once nothing is missing. The card and
 * wallet paths recompute the amount with fees, store the basket and end in the same RunPay step.
 * Fields such as _payType, the labels and the progress panels are changed both by the frame loop
 * (Update/Draw) and by worker threads started here.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Newtonsoft.Json;
using Terminal.Entities;
using Terminal.Engine;
using Terminal.Logic.Payments;
using Terminal.Mediator;
using Terminal.Payment;
using Terminal.Payment.API;
using Terminal.Providers.Hardware.BillValidator.VirtualValidator;
using Terminal.Providers.Network;
using Terminal.Providers.Storage;
using Terminal.Service.Loging;
using Terminal.Service.Settings;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using XNA.Controls;
using XNA.Themes;
using Terminal.Logic.LifeCycle;
using Keys = Microsoft.Xna.Framework.Input.Keys;

namespace Terminal.Payment.UI
{
	/// <summary>
	/// The screen is a singleton. Its fixed controls are built once in the private constructor, and
	/// every Initialize only resets their state and rebuilds the list of controls that are drawn
	/// and clicked.
	/// </summary>
	internal class EnterMoneyForBasket : Screen
	{
        /// <summary>
        /// Creates the single instance the first time the type is used. A construction failure is
        /// logged as fatal and rethrown, so the type stays unusable and later access raises
        /// TypeInitializationException.
        /// </summary>
        static EnterMoneyForBasket()
        {
            try
            {
                Instance = new EnterMoneyForBasket();
                // _locking guards the progress-panel positions between Draw, which reads them, and
                // the scrolling loop in ReceiveMoney, which may run on a worker thread.
                _locking = new object();
            }
            catch (Exception ex)
            {
                Logs.AppError.Fatal(ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// These are the three columns of the totals panel: captions, numbers and currency units.
        /// Each column holds four lines in the same order (to pay, entered, to credit, fee).
        /// OnChangeLanguage realigns columns 1 and 2 whenever caption widths may have changed.
        /// </summary>
        private readonly XNA.Controls.Label[] _labelsAmount;
        private readonly XNA.Controls.Label _labelNoRemainder;
        private readonly XNA.Controls.Label _labelPosTermActivated;
        private readonly XNA.Controls.Label _label1;
        private readonly XNA.Controls.Label _labelTitle1, _labelTitle2;
        private readonly Panel _panelTotal;
        private Panel _panelPayments;
        private readonly List<Control> _controls;

        /// <summary>
        /// These are the destination pieces of the rounded background behind the validator picture.
        /// Draw pairs them index by index with the atlas pieces RoundedRect313Radius20.
        /// </summary>
        private readonly Rectangle[] _rectValidatorDest;
        private readonly Rectangle _rectSourceValidator;
        private readonly Rectangle _rectSourcePos;
        private readonly Vector2 _vectorValidator;
        private readonly Vector2 _vectorPos;
        private readonly Vector2 _vectorNote;
        /// <summary>
        /// This latch is set after an emulated note so that a held numpad key gives one note, not
        /// one per frame. Update clears it only once no key at all is pressed.
        /// </summary>
        private bool _keyPressed;

        /// <summary>
        /// Holds the text of the basket total shown as the amount to pay, possibly rounded up to
        /// whole units. MoveOnPos's finally block puts it back into the panel after a card attempt.
        /// </summary>
        private string _totalAmount;
        /// <summary>
        /// Holds the cheque ids of the first basket entries, joined with spaces. It is appended to
        /// the events sent for accepted notes and card attempts.
        /// </summary>
        private string _chequesId;
        private readonly XNA.Controls.ButtonZoomable _buttonToPay;
        private readonly XNA.Controls.ButtonZoomable _buttonToHome, _buttonPos;
        private XNA.Controls.ButtonZoomable _buttonEMoney;
        private readonly XNA.Controls.Button _butAssistance;

        /// <summary>
        /// Holds the remaining amount rounded up to whole units. It is set only in ReceiveMoney
        /// when there is no working coin acceptor, and VerifyMinAmount warns the customer while it
        /// is above zero.
        /// </summary>
        private decimal _neccessaryAmount;

		/// <summary>
		/// Номера ячеек прогрессбара для первого платежа где необходимо менять сумму
		/// </summary>
		private int _nextProgress;

        /// <summary>
        /// MCC код
        /// </summary>
        private byte _mcc;

        /// <summary>
        /// Кнопка оплаты электронными деньгами
        /// </summary>
        private bool _isEMoneyButton;

		/// <summary>
		/// _payments and _progressBars are parallel arrays: index i in both refers to the same
		/// basket entry, either a single payment or a bundle.
		/// </summary>
		private IPayment[] _payments;
        private ProgressPanel[] _progressBars;

        /// <summary>
        /// While this is Cash, Draw shows the validator picture and the no-change warning.
        /// MoveOnPos sets it to Pos during a card attempt and sets it back to Cash only when the
        /// attempt fails without timeout or technical error.
        /// </summary>
        private PayType _payType;

        /// <summary>
        /// Имя профиля Pos терминала, используемый для чека
        /// </summary>
        private string _profile;

        /// <summary>
        /// Номер чека для режима использовании оплаты Pos
        /// </summary>
        private string _firstCheckId;
        private static readonly object _locking;

        internal static EnterMoneyForBasket Instance { get; set; }

        /// <summary>
        /// Builds every fixed control once, at absolute screen coordinates. Click handlers are
        /// attached here and never again, so each Initialize only changes visibility and
        /// enablement. The wallet button is the exception: it is created anew in each Initialize.
        /// </summary>
        private EnterMoneyForBasket()
            : base(Terminal.Entities.InterfacePage.EnterMoneyForBasket)
		{
			_controls = new List<Control>();

			_labelTitle1 = new Label(30, 119, Theme.Instance.GetLabelColor(LabelPurpose.Header), Fonts.OpenSans20);
			_labelTitle1.SetText("~Сплата:");

			_labelTitle2 = new Label(150, 112, Theme.Instance.GetLabelColor(LabelPurpose.Text), Fonts.OpenSansBold28);
			_labelTitle2.SetText("~Кошика платежів");

			_labelNoRemainder = new Label(555, 415, Theme.Instance.GetLabelColor(LabelPurpose.ErrorText),
				Fonts.OpenSansBold20);
			_labelNoRemainder.SetText("~ТЕРМІНАЛ РЕШТИ НЕ ПОВЕРТАЄ!");

			_label1 = new Label(555, 220, Theme.Instance.GetLabelColor(LabelPurpose.Text), Fonts.OpenSans16);
			_label1.SetText("~Кошти будуть зараховані згідно з вказаною\nВами послідовністю.");

			_labelPosTermActivated = new Label(300, 880, Theme.Instance.GetLabelColor(LabelPurpose.Text), Fonts.OpenSansSemiBold22);
			_labelPosTermActivated.SetText("~POS-термінал готовий прийняти вашу карту");

            _labelsAmount = new Label[3];

			_labelsAmount[0] = new Label(30, 25, Theme.Instance.GetLabelColor(LabelPurpose.Header), Fonts.OpenSansSemiBold16);
			_labelsAmount[0].LineSpacing = 1.5;
			_labelsAmount[1] = new Label(150, 25, Theme.Instance.GetLabelColor(LabelPurpose.Text), Fonts.OpenSansBold16);
			_labelsAmount[1].LineSpacing = 1.5;
			_labelsAmount[2] = new Label(0, 25, Theme.Instance.GetLabelColor(LabelPurpose.Header), Fonts.OpenSansSemiBold16);
			_labelsAmount[2].LineSpacing = 1.5;

			// Called here so the number and unit columns get their first alignment from the
			// caption widths before the panel shows anything.
			OnChangeLanguage(ControlUtils.GlobalLang);

			_panelTotal = new Panel(555, 493, 345, 220, PanelType.RoundedRect313, ButtonZoomableRadius.Big15);
			_panelTotal.Color = Color.FromNonPremultiplied(0, 0, 0, 100);
			_panelTotal.Controls.Add(_labelsAmount[0]);
			_panelTotal.Controls.Add(_labelsAmount[1]);
			_panelTotal.Controls.Add(_labelsAmount[2]);

			// Splits the 310x100 area at (935, 493) into the pieces of a rounded rectangle with
			// radius 20. Draw uses the first seven of them.
			_rectValidatorDest = ControlHelper.SpliteRect313Destination(new Rectangle(935, 493, 310, 100), 20);

			_rectSourceValidator = LoaderTextureFont.GetRectangle("ValidatorAcceptor");

			_vectorValidator = new Vector2(955, 533);
			_vectorNote = new Vector2(964, 545);

			_rectSourcePos = LoaderTextureFont.GetRectangle("PosTerminal");
			_vectorPos = new Vector2(1005, 471);

			Image image = SharedElements.Arrow;
			image.SetPosition(30, 30);
			image.Angle = 270;

			Image image2 = SharedElements.Arrow;
			image2.SetPosition(258, 30);
			image2.Angle = 90;

			_buttonToHome = new ButtonZoomable(30, 860, 320, 90, ButtonZoomableRadius.Big20);
			_buttonToHome.PressedBackColor = _buttonToHome.UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.Green);
			// In the chained assignment the arrow tint and both text colours take the same theme
			// value, so the icon always matches the button text. The Pay button below uses the
			// same pattern.
			image.Color = _buttonToHome.UsualTextColor = _buttonToHome.PressedTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.Green);
			_buttonToHome.Font = Fonts.OpenSansBold18;
			_buttonToHome.OnClickAsync += ToHome;
			_buttonToHome.SetText("~НАЗАД");
			_buttonToHome.SetSecondaryText("~до кошика");
			_buttonToHome.Unit = "EnterMoneyForBasket"; // для обучения
            _buttonToHome.Name = "Home"; // для Google аналитики событий
            _buttonToHome.Controls.Add(image);

			_buttonToPay = new ButtonZoomable(930, 860, 320, 90, ButtonZoomableRadius.Big20);
			_buttonToPay.PressedBackColor = _buttonToPay.UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.Orange);
			image2.Color = _buttonToPay.UsualTextColor = _buttonToPay.PressedTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.Orange);
			_buttonToPay.OnClickAsync += VerifyMinAmount;
			_buttonToPay.Font = Fonts.OpenSansBold18;
			_buttonToPay.SetText("~СПЛАТИТИ");
			_buttonToPay.SetSecondaryText("~завершити внесення");
			_buttonToPay.Unit = "EnterMoneyForBasket"; // для обучения
            _buttonToPay.Name = "Pay"; // для Google аналитики событий
			_buttonToPay.HoldTimeBeforeNext = true;
			_buttonToPay.Controls.Add(image2);

			Image imagePos = new Image(10, 19, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconBankingCard"));
			_buttonPos = new ButtonZoomable(380, 860, 244, 90, ButtonZoomableRadius.Big20);
			_buttonPos.PressedBackColor = _buttonPos.UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.Orange);
			imagePos.Color = _buttonPos.UsualTextColor = _buttonPos.PressedTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.Orange);
			_buttonPos.Align = Align.Middle;
			_buttonPos.Controls.Add(imagePos);
			_buttonPos.Font = Fonts.OpenSansBold18;
			_buttonPos.SetText("~СПЛАТИТИ\nКАРТКОЮ");
			_buttonPos.Unit = "EnterMoneyForBasket"; // для обучения
            _buttonPos.Name = "Pos"; // для Google аналитики событий
            _buttonPos.HoldTimeBeforeNext = true;
			_buttonPos.OnClickAsync += SwitchOnPos;

            _butAssistance = new XNA.Controls.Button(0, 0, 250, 92, new Rectangle(630, 1000, 1, 1))
            {
                BackColor = Color.Transparent,
                Unit = "EnterMoneyForBasket", // для обучения
                Name = "Assistance", // для Google аналитики событий
                PressedColor = Color.Gray * 0.3f
            };
            // Pressing the invisible 250x92 hit area only sets the basket's Assistance flag. It
            // starts no payment action.
            _butAssistance.OnClickAsync += (obj) =>
            {
                PaymentLogicBasket.GetBasket().Assistance = 1; // для обучения
            };

			// Subscribed once for the lifetime of the singleton. The handler ignores the language
			// value and only realigns the amount columns.
			ControlUtils.OnChangeLanguage += OnChangeLanguage;
		}

		/// <summary>
		/// Returns false only when the basket has no payments, and then leaves _controls empty.
		/// Otherwise it builds the controls and progress panels, hooks the page timer and starts a
		/// payment path. The order of steps matters: CreateProgressPanels sets _profile,
		/// _isEMoneyButton and _firstCheckId, and the button setup and POS calls that follow read
		/// them.
		/// </summary>
		internal override bool Initialize(object parameter)
		{
			// State left from a previous visit is reset. Pay starts disabled and is enabled by the
			// first note in ReceiveMoney.
			_keyPressed = false;
			_controls.Clear();
			_buttonPos.Visibled = true;
			_buttonToPay.Visibled = true;
			_buttonToPay.Enabled = false;
			_buttonToHome.Visibled = true;
			_buttonToHome.Enabled = true;
			_buttonEMoney = null;

			// Cheques from earlier payments are cleared before this basket is handled.
			PrintCheque.Instance.ClearCheques();
			
			// Интерфейс настроен на требования валидатора
			_payType = PayType.Cash;
			// The page timer for this visit is set to 90 here. Later the session timer is also set
			// to 90, just before TimeExpired is hooked.
			Commons.CurentTime = 90;
			
			// Обнуляем индекс прогресса
			_nextProgress = 0;

			// Получаем все платежи из корзины
			_payments = PaymentLogicBasket.GetBasket().Payments;

			// Если нет платежей -> выходим
			if (_payments == null || _payments.Length == 0)
			{
				// This early return happens before the timer handler is attached and before any
				// validator or POS start, so an empty basket leaves the screen inert.
				return false;
			}
			
			// Создаем пустые панели прогресса
			_progressBars = new ProgressPanel[_payments.Length];
			
			// Получаем итоговую сумму к оплате
			_totalAmount = PaymentLogicBasket.NeccessaryAmount.ToCurrencyString();
			
			// Округляем всегда в большую сторону если нет монетоприемника
			if (Equipment.Instance.CoinAcceptor == null || !Equipment.Instance.CoinAcceptor.IsInitialized)
			{
				// Without a working coin acceptor, a fractional total is shown rounded up. For
				// 123.40, (int) gives 123, which is less than 123.4, so the text becomes 124. A
				// whole total such as 123.00 keeps the currency text formatted above. The rounded
				// text uses plain integer formatting.
				if ((int)PaymentLogicBasket.NeccessaryAmount < (float)PaymentLogicBasket.NeccessaryAmount)
				{
					_totalAmount = (((int)PaymentLogicBasket.NeccessaryAmount) + 1).ToString();
				}
			}

			// The four lines of the numbers column start as the total followed by three zeros.
			// ReceiveMoney overwrites them after each note.
			_labelsAmount[1].SetText(_totalAmount + "\n0\n0\n0");
			_labelsAmount[0].SetText("~Треба внести:\nВнесена сума:\nДо зарахуван.:\nКомісія:");
			_labelsAmount[2].SetText("~грн.\nгрн.\nгрн.\nгрн.");

			OnChangeLanguage(ControlUtils.GlobalLang);
			
			_labelPosTermActivated.Visibled = false;

			// Если есть ограничения на прием купюр - их показываем в списке контролов
			if (SharedElements.BlockedNotes != null && SharedElements.BlockedNotes.Length != 0)
			{
				// The hint listing accepted notes appears only when some notes are blocked. The
				// label is created on each visit and dropped by _controls.Clear on the next one.
				Label label = new Label(555, 330, Theme.Instance.GetLabelColor(LabelPurpose.Text),
					Fonts.OpenSans16);
				label.SetText("~Термінал приймає банкноти, грн.: {0}", SharedElements.AcceptedNotes);
				_controls.Add(label);
			}
			
			// The order of _controls is the order in which Update checks clicks and Draw draws the
			// controls.
			_controls.Add(_buttonToPay);
			_controls.Add(_buttonToHome);
            _controls.Add(_butAssistance);
			_controls.Add(_labelPosTermActivated);
			_controls.Add(_label1);
			_controls.Add(_labelTitle1);
			_controls.Add(_labelTitle2);
			_controls.Add(_panelTotal);
			
			// Создаем панели прогресса
			CreateProgressPanels();
			
			// The card button appears only when CreateProgressPanels found one merchant profile
			// that fits every payment. If the wallet button is also allowed, it is made narrower
			// at x 654 next to the card button. Without a card profile it is wider and centred at
			// x 480.
			if (!string.IsNullOrEmpty(_profile))
			{
				_controls.Add(_buttonPos);

                if (_isEMoneyButton)
                {
                    // Создаем кнопку оплаты электронными деньгами
                    _buttonEMoney = new ButtonZoomable(654, 860, 244, 90, ButtonZoomableRadius.Big20);
                    Image imageEMoney = new Image(10, 15, LoaderTextureFont.Atlas,
                        LoaderTextureFont.GetRectangle("IconAlfaMoney"));
                    _buttonEMoney.Controls.Add(imageEMoney);
                    _buttonEMoney.Font = Fonts.OpenSansBold14;
                    _buttonEMoney.Align = Align.Right;

                    // Получаем название для такого типа кнопок
                    _buttonEMoney.SetText("~              СПЛАТИТИ\n              e-ГАМАНЦЕМ");
                }
			}
            else if (_isEMoneyButton)
            {
                // Создаем кнопку оплаты электронными деньгами
                _buttonEMoney = new ButtonZoomable(480, 860, 320, 90, ButtonZoomableRadius.Big20);
                Image imageEMoney = new Image(25, 18, LoaderTextureFont.Atlas,
                    LoaderTextureFont.GetRectangle("IconAlfaMoney"));
                _buttonEMoney.Controls.Add(imageEMoney);
                _buttonEMoney.Font = Fonts.OpenSansBold17;
                _buttonEMoney.Align = Align.Middle;

                // Получаем название для такого типа кнопок
                _buttonEMoney.SetText("~СПЛАТИТИ\ne-ГАМАНЦЕМ");
            }

            // Shared setup for whichever wallet button was just created. Because the button is new
            // on every visit, its click handler is attached exactly once.
            if (_isEMoneyButton)
            {
                _buttonEMoney.PressedBackColor = _buttonEMoney.UsualBackColor =
                    Theme.Instance.GetUsualButtonBg(ButtonPurpose.Orange);
                _buttonEMoney.PressedTextColor = _buttonEMoney.UsualTextColor =
                    Theme.Instance.GetUsualButtonText(ButtonPurpose.Orange);

                _buttonEMoney.Unit = "EnterMoneyForBasket"; // для обучения
                _buttonEMoney.Name = "EMoney"; // для Google аналитики событий
                _buttonEMoney.HoldTimeBeforeNext = true;

                _buttonEMoney.Visibled = true;

                _buttonEMoney.OnClickAsync += SwitchOnEMAlfaBank;
                _controls.Add(_buttonEMoney);
            }

            // Initialize hooks TimeExpired on each visit and Remove unhooks it, so one handler
            // stays attached per visit.
            Commons.SessionTime = 90;
			ScreenManager.TimeExpired += ScreenManager_TimeExpired;
			
			// Если уже была ошибка в инициализации валидатора, сразу перекидываем на Pos
			if (Commons.IsValidatorInitialized == false && Equipment.Instance.PosTerminal != null &&
			    !string.IsNullOrEmpty(Equipment.Instance.PosTerminal.Address))
			{
				// If the validator has already failed to initialize and a POS terminal with an
				// address exists, the screen switches to card payment by itself after 500 ms on a
				// worker thread. Any exception there, for example the InvalidOperationException
				// raised when notes are already in the basket, is only logged.
				string threadName = Thread.CurrentThread.Name;
				Task.Run(() =>
				{
					// The worker thread's name extends the caller's name with a tag, so the log
					// shows where the work was started.
					Thread.CurrentThread.SetName(threadName + "/t_107");
					Thread.Sleep(500);
					try
					{
						SwitchOnPos(null);
					}
					catch (Exception ex)
					{
						Logs.AppError.Warning(ex.ToString());
					}
				});
			}

            // Формирование списка всех номеров заказов из всех платежей корзины
            int iUpperBond = PaymentLogicBasket.GetBasket().Payments.Length;
            // Cheque ids are collected in basket order, with bundle members listed one by one. The
            // count is checked only after each whole entry, so a bundle is always added in full
            // before the check.
            List<string> chequeIdConrol = new List<string>(iUpperBond);
            for (short i = 0; i < iUpperBond; i++)
            {
                if (PaymentLogicBasket.GetBasket().Payments[i] is PaymentReduced)
                {
                    chequeIdConrol.Add((PaymentLogicBasket.GetBasket().Payments[i] as PaymentReduced).ChequeId);
                }
                else
                {
                    // Any entry that is not a PaymentReduced is handled as a PaymentsBundle here.
                    PaymentsBundle bund = PaymentLogicBasket.GetBasket().Payments[i] as PaymentsBundle;

                    for (short j = 0; j < bund.Payments.Length; j++)
                    {
                        chequeIdConrol.Add(bund.Payments[j].ChequeId);
                    }
                }

                if (chequeIdConrol.Count == 5)
                {
                    break;
                }
            }
            _chequesId = string.Join(" ", chequeIdConrol);

            // если выбран тип пополнения наличными, картой или эмани то сразу запускаем это действии
            if (!string.IsNullOrEmpty(Commons.FundsType))
            {
                // A preset funding type decides the path directly. ModeWayPaymentPos acts only on
                // "cash" and "pos".
                ModeWayPaymentPos();
            }
            else
            {
                //===Запускаем валидатор только если нет других ограничений по приему денег ===//
                if (Commons.FundsType != "pos" &&
                    PaymentLogicBasket.GetBasket().PayMethodAvailable != PayType.Pos &&
                    (!string.IsNullOrEmpty(PaymentLogicBasket.GetBasket().ConfirmCode) ||
                     PaymentLogicBasket.GetBasket().Payments.All(x => !x.NeedAuth || x.NonAuthLimit > 0)))
                {
                    // Without a preset, the validator starts only when the basket does not
                    // restrict payment to Pos and one of two conditions holds: a confirm code
                    // exists, or every payment either needs no authorization or has a non-auth
                    // limit above zero.
                    Equipment.Instance.StartValidator();
                }
            }

            return true;
		}

		/// <summary>
		/// On leaving the page, the basket session is extended to 60 if it is still open. The
		/// progress panels are dropped, the timer handler is unhooked and the validator is stopped.
		/// Draw reads _progressBars without a null check.
		/// </summary>
		internal override void Remove(InterfacePage nextPage)
		{
			// Если сессия корзины открыта, продлеваем время сессии
		    if (CommandProcessor.BasketSessionOpened) Commons.SessionTime = 60;

			_progressBars = null;

			// отписываемся от событий
			ScreenManager.TimeExpired -= ScreenManager_TimeExpired;

			Equipment.Instance.StopValidator();
		}

		/// <summary>
		/// Runs every frame. With the virtual validator, numpad keys 1 to 9 stand for notes 1, 2,
		/// 5, 10, 20, 50, 100, 200 and 500, one note per press. Control clicks are then checked
		/// unless a note is in motion.
		/// </summary>
		internal override void Update(GameTime gameTime)
		{
			// Обработка действий валидатора
			KeyboardState state = Keyboard.GetState();

			// The latch clears only in the else branch. Once a key has set _keyPressed, the first
			// condition is false, so the else runs on later frames and resets the latch when the
			// keyboard is fully released.
			if (Equipment.Instance.Validator is VirtualValidator && !_keyPressed)
			{
				if (state.IsKeyDown(Keys.NumPad1)) EmulateNominal(1);
				else if (state.IsKeyDown(Keys.NumPad2)) EmulateNominal(2);
				else if (state.IsKeyDown(Keys.NumPad3)) EmulateNominal(5);
				else if (state.IsKeyDown(Keys.NumPad4)) EmulateNominal(10);
				else if (state.IsKeyDown(Keys.NumPad5)) EmulateNominal(20);
				else if (state.IsKeyDown(Keys.NumPad6)) EmulateNominal(50);
				else if (state.IsKeyDown(Keys.NumPad7)) EmulateNominal(100);
				else if (state.IsKeyDown(Keys.NumPad8)) EmulateNominal(200);
				else if (state.IsKeyDown(Keys.NumPad9)) EmulateNominal(500);
			}
			else if (state.GetPressedKeys().Length == 0) _keyPressed = false;

            // Clicks are skipped while Commons.IsMoveBanknote is set. DefinedBanknote and
            // RejectBanknote in this class clear it.
            if (Commons.IsMoveBanknote) return;

            // перебираем данные на экране
			// ReSharper disable once ForCanBeConvertedToForeach
			for (int i = 0; i < _controls.Count; i++)
			{
				_controls[i].ClickInControl();
			}
		}

		/// <summary>
		/// Drawing order: title and navigation, the exact-amount helper unless a message box is
		/// open, then the validator or POS picture chosen by _payType, the payments panel, the
		/// visible progress rows and finally the controls.
		/// </summary>
		internal override void Draw(GameTime gameTime)
		{
			PanelsHelper.Title.Draw(GraphicInstance.SpriteBatch);
            PanelsHelper.Navigation.Draw(GraphicInstance.SpriteBatch);
            if (!MessageBox.ExistsAny()) CalcExactlyAmount.Draw();

            // Если вносим деньги до оплаты картой, рисуем купюроприниматель
            if (_payType == PayType.Cash)
			{
				// The seven background pieces behind the validator share the tint of the totals
				// panel, so both panels look alike.
				for (byte j = 0; j < 7; j++)
				{
					GraphicInstance.SpriteBatch.Draw(LoaderTextureFont.Atlas, _rectValidatorDest[j],
                        LoaderTextureFont.RoundedRect313Radius20[j], _panelTotal.Color);
				}
				GraphicInstance.SpriteBatch.Draw(LoaderTextureFont.Atlas, _vectorValidator, _rectSourceValidator, Color.White);
				GraphicInstance.SpriteBatch.Draw(LoaderTextureFont.Atlas, _vectorNote, LoaderTextureFont.GetRectangle("Note"), Color.White);

				_labelNoRemainder.Draw(GraphicInstance.SpriteBatch);
			}
			else
			{
				GraphicInstance.SpriteBatch.Draw(LoaderTextureFont.Atlas, _vectorPos, _rectSourcePos, Color.White);
			}

			_panelPayments.Draw(GraphicInstance.SpriteBatch);

			// Only rows with Y strictly between 220 and 740 are drawn. With rows 80 px apart from
			// y 240, this shows rows at 240 to 720, at most seven, inside the payments panel. Rows
			// scrolled by ReceiveMoney move in and out of that range.
			lock (_locking)
			{
				for (short i = 0; i < _progressBars.Length; i++)
				{
					int coordinateY = _progressBars[i].Rect.Y;

					// Если прогресс бар в области показа - рисуем его
					if (coordinateY > 220 && coordinateY < 740)
					{
						_progressBars[i].Draw();
					}
				}
			}
			
			// ReSharper disable once ForCanBeConvertedToForeach
			for (int i = 0; i < _controls.Count; i++)
			{
				_controls[i].Draw(GraphicInstance.SpriteBatch);
			}
		}

		#region Events

		/// <summary>
		/// Feeds an emulated banknote through the same ReceiveMoney path as a real note. It runs on
		/// a worker thread so the frame loop does not wait, and errors there are swallowed.
		/// </summary>
		private void EmulateNominal(int nominal)
		{
            string threadName = Thread.CurrentThread.Name;
            Task.Run(() =>
            {
                try
                {
                    Thread.CurrentThread.SetName(threadName + "/t_108");
                    // Клавиши эмулируют купюры виртуального валидатора (как в EnterMoney): монет таких номиналов нет
                    ReceiveMoney(nominal, MoneyType.Banknote);
                }
                catch
                {
                }
            });

			// The latch is set on the calling thread straight away, so the next frame cannot queue
			// the same note again while the task runs.
			_keyPressed = true;
		}

		/// <summary>
		/// Время жизни страницы закончилось - проводим платеж
		/// </summary>
		private void ScreenManager_TimeExpired()
		{
			// When the page time runs out and at least one note has been entered, the basket is
			// paid with what was entered. With no notes, the handler does nothing.
			if (PaymentLogicBasket.GetBasket().Nominals.Count > 0)
			{
				_buttonToPay.Enabled = false;
				Equipment.Instance.StopValidator();
				// The 3 s pause blocks the thread that raised the event. The page check after it
				// skips payment if the customer has already left this screen.
				Thread.Sleep(3000);

                if (InterfaceSettings.CurentPage == Terminal.Entities.InterfacePage.EnterMoneyForBasket)
				{
					RunPay(false);
					Basket.Instance.ClearPanels();
				}
			}
		}

		/// <summary>
		/// Places column 1 one double-space (measured in the caption font) right of the caption
		/// column, and column 2 two double-spaces right of column 1. Offset moves by the
		/// difference. For example, captions at x 30 with width 100, space 10 and column 1 at x 150
		/// give an offset of -10, so column 1 moves to 140.
		/// </summary>
		private void OnChangeLanguage(string lang)
		{
			int space = (int)_labelsAmount[0].Font.MeasureString("  ").X;
			_labelsAmount[1].Offset(space + _labelsAmount[0].Rect.X + _labelsAmount[0].Rect.Width - _labelsAmount[1].Rect.X, 0);
			_labelsAmount[2].Offset(space * 2 + _labelsAmount[1].Rect.X + _labelsAmount[1].Rect.Width - _labelsAmount[2].Rect.X, 0);
		}

		/// <summary>
		/// This check runs before a note is taken. While any message box is open it refuses the
		/// note, returning false and clearing the moving-note flag; otherwise it returns true.
		/// </summary>
		internal bool DefinedBanknote(decimal banknote)
		{
			if (MessageBox.ExistsAny())
			{
				Logs.BillValidator.Info("Возврат банкноты по причине наличия MessageBox");
                Commons.IsMoveBanknote = false;
                return false;
			}

            return true;
		}

        /// <summary>
        /// Clears the moving-note flag and reports the rejection: Qr278 for Electron money, Qr277
        /// otherwise. The event carries the first cheque id and, when given, the cause after " | ".
        /// It then calls PaymentLogicBasket.RejectNote.
        /// </summary>
        internal void RejectBanknote(string cause, MoneyType type)
        {
            Commons.IsMoveBanknote = false;
            EventType evtp = EventType.Qr277;
            if (type == MoneyType.Electron) evtp = EventType.Qr278;

            if (string.IsNullOrEmpty(cause))
                ClientMQ.Instance.Send(EventCreator.Terminal, evtp, _firstCheckId);
            else
                ClientMQ.Instance.Send(EventCreator.Terminal, evtp, _firstCheckId + " | " + cause);

            PaymentLogicBasket.RejectNote();

        }

		/// <summary>
		/// Переключение на Pos платеж по нажатию на кнопку
		/// </summary>
		private void SwitchOnPos(Control control)
		{
		    // The card amount includes each payment's fee. If it is above the cash amount and no
		    // funding type was preset, the customer must confirm the extra fee first. When notes
		    // are already in the basket, the recalculation throws InvalidOperationException and
		    // the exception reaches the caller.
		    decimal neccessaryAmount = RecalcNeccessaryAmountForPersonalOrSimpleType();

            if (neccessaryAmount > PaymentLogicBasket.NeccessaryAmount && string.IsNullOrEmpty(Commons.FundsType))
                ShowMessageBoxAboutDifferentFeeEmoney(neccessaryAmount);
		    else
                MoveOnPos(neccessaryAmount);
		}

        /// <summary>
        /// Runs the card payment on a background thread. Commons.PosActived is checked and set
        /// under Commons._lockingObjForPos, so only one attempt runs at a time. The finally block
        /// at the end of the thread clears it again.
        /// </summary>
        private void MoveOnPos(decimal neccessaryAmount)
        {
            lock (Commons._lockingObjForPos)
            {
                if (Commons.PosActived)
                {
                    return;
                }

                Commons.PosActived = true;
            }

			// Прячем кнопку Pos, чтобы было меньше шансов запустить этот метод еще раз
			_buttonPos.Visibled = false;
			// Home, Pay and wallet buttons are hidden for the whole attempt. They are shown again
			// when the terminal call returns without an exception.
			_buttonToHome.Visibled = false;
			_buttonToPay.Visibled = false;

            if (_buttonEMoney != null)
                _buttonEMoney.Visibled = false;

			// Because this is a background thread, an unfinished attempt does not keep the process
			// alive at shutdown.
			new Thread(() =>
			{
                // признак удачного проведения платежа
				bool isSuccess = false;
				try
				{
					try
					{
						// Qr280 marks the start of a card attempt and carries the cheque ids.
						// Qr283 in the finally block marks its end.
						ClientMQ.Instance.Send(EventCreator.Terminal, EventType.Qr280, _chequesId);

						_labelsAmount[0].SetText("~Сума до спис:\nВнесена сума:\nБуде зарахов.:\nКомісія:");
						_labelsAmount[1].SetText(neccessaryAmount.ToCurrencyString() + "\n0\n0\n0");
						OnChangeLanguage(ControlUtils.GlobalLang);

                        // A package id is generated only once per basket, so a retry keeps the
                        // same id.
                        if (PaymentLogicBasket.GetBasket().PackageId == 0)
                            PaymentLogicBasket.GetBasket().GeneratePackageId(ApplicationConfig.Instance.Point.Id);

                        // Запись состояния корзины и её удаление
						PaymentLogicBasket.GetBasket().EncashmentGuid = 0;
					    // The basket is stored before the terminal is called, with EncashmentGuid
					    // set to 0.
					    TotalStorage.Instance.PaymentsGroupData.StoreAllPayments(PaymentLogicBasket.GetBasket());

						_label1.Visibled = false;
						_labelPosTermActivated.Visibled = true;

						// указываем режим оплаты через Pos
						_payType = PayType.Pos;

						// Отправляем сообщение на Pos оплату
						PaymentLogicBasket.GetBasket().POS = new Dictionary<string, object>();
						// The terminal's receipt text is returned in check. It stays empty when
						// PayViaPos throws.
						string check = string.Empty;

                        // признак отмены операции по таймауту
                        bool fail = false;
                        // Only TimeoutException and InvalidOperationException are handled here.
                        // Both record OperationStatus -1 and set fail, while any other exception
                        // goes to the outer catch.
                        try
                        {
                            isSuccess = Commons.PayViaPos(neccessaryAmount, PaymentLogicBasket.GetBasket().POS, out check, _profile, _firstCheckId, _chequesId);
                        }
                        catch (TimeoutException tex)
                        {
                            Logs.Payments.Warning("Оплата отменена по таймауту");
                            fail = true;
                            PaymentLogicBasket.GetBasket().POS.Add("OperationStatus", -1);

                            ClientMQ.Instance.Send(EventCreator.Terminal, EventType.Qr266, tex.Message + " " + _firstCheckId + " group");
                        }
                        catch(InvalidOperationException ioe)
                        {
                            Logs.Payments.Warning("Оплата отменена по техническим проблемам");
                            PaymentLogicBasket.GetBasket().POS.Add("OperationStatus", -1);
                            fail = true;

                            ClientMQ.Instance.Send(EventCreator.Terminal, EventType.Qr267, ioe.Message + " "  + _firstCheckId + " group");
                        }

					    // On success the receipt and status 0 are saved and the card amount is
					    // added as money, so distribution and change work as for cash. Pay then
					    // runs RunPay(true), and the POS summary is sent after a 3 s pause.
					    if (isSuccess)
						{
							Logs.Payments.Info("Формируем корзину");

							// сохраняем чек об оплате
							PaymentLogicBasket.GetBasket().Receipt = check;
							PaymentLogicBasket.GetBasket().POS
								.Add("OperationStatus", 0);

							// добавляем деньги для подсчета сдачи
							PaymentLogicBasket.AddMoney(neccessaryAmount, PaymentLogicBasket.GetBasket(), true);

							// Проводим корзину
							Pay();

                            // корректировка отправки сводки для pos-терминала
							Thread.Sleep(3000);
							DepositedSending.Instance.DepositedSendingPosLogs(false); 
						}
						else
						{
							// On failure the timer is reset to 90, the POS data is cleared and the
							// basket is stored again, so the customer can choose another method.
							Logs.Payments.Debug("Оплата не успешна в корзине");

							Commons.CurentTime = 90;
							PaymentLogicBasket.GetBasket().PosEncashmentGuid = 0; 
							PaymentLogicBasket.GetBasket().POS = null;
							// Перезаписываем боди корзины чтобы смогли выбрать другой способ оплаты
							TotalStorage.Instance.PaymentsGroupData.Store(PaymentLogicBasket.GetBasket());
                            // After a timeout or technical error the card may already have been
                            // charged. A masked clone of the basket is sent as a bug report, the
                            // basket is closed and the customer is told to contact support.
                            if (fail)
                            {
                                // корректировка отправки сводки для pos-терминала
                                DepositedSending.Instance.DepositedSendingPosLogs(false);

							    // Подготавливаем клон корзины без видимых связей
							    PaymentsInBasket clone = PaymentLogicBasket.GetBasket().Clone();
							    // The clone is marked as a distributed PayBasket command, and its
							    // receipt, credentials and client key are cleared or masked before
							    // it is turned into report text.
							    clone.Receipt = null;
							    clone.Command = "PayBasket";
							    clone.IsDistributed = true;
							    clone.EncashmentGuid = 0;
							    clone.Login = "******";
							    clone.Password = "******";
							    clone.ClientKey = string.Empty;
							    // The report id is the hash of a new GUID cast to uint.
							    ErrorTranslatorViaTelegram.Instance.OnBugReportHandler((byte) Components.ManagerApp,
							                                                           "Операция оплаты картой прервана по таймауту или по техническим проблемам",
							                                                           clone.ToString(), (uint) Guid.NewGuid().GetHashCode());
							    Thread.Sleep(1000);
							    Basket.Instance.ClearPanels();
							    PaymentLogicBasket.CloseBasket(false);

							    MessageBox.Show(SharedElements.MessageBoxTitle,
							                    "~POS термінал не відповідає.\nЯкщо кошти були списані, зверніться в службу підтримки за номером 0001112233");
                            }
							else
							{
								// Возможно была ошибка по авторизации
								if (check.Contains("дмови:"))
								{
									// A receipt containing this fragment brings up the message
									// that card payment is forbidden. The fragment is matched
									// exactly as written.
									Commons.ShowMessageBoxAboutForbidenPosPay(check);
								}

								//===Запускаем валидатор только если возвращаемся при условии, 
								//что остальные платежи дают такую возможность===//
									if (Commons.FundsType != "pos" &&
									    PaymentLogicBasket.GetBasket().PayMethodAvailable != PayType.Pos &&
									    (!PaymentLogicBasket.GetBasket().Payments.Any(x => x.NeedAuth) ||
									     PaymentLogicBasket.GetBasket().ConfirmCode != null))
									{
										// After an ordinary failure the validator restarts only if
										// the basket does not restrict payment to Pos and either
										// no payment needs authorization or a confirm code exists.
										// Setting _payType back to Cash makes Draw show the
										// validator again.
										Equipment.Instance.StartValidator();
									}
								_payType = PayType.Cash;
							}
						    // With a preset funding type no other method is offered, so the screen
						    // goes back to the basket after any failure.
						    if (!string.IsNullOrEmpty(Commons.FundsType)) ToHome(null);
						}
						
						// Снова показываем ненужные кнопки и текст
						_buttonPos.Visibled = true;
						_buttonToHome.Visibled = true;
						_buttonToPay.Visibled = true;
						if (_buttonEMoney != null)
                            _buttonEMoney.Visibled = true;

                        _label1.Visibled = true;
						_labelPosTermActivated.Visibled = false;
					}
					catch (Exception ex)
					{
					    // Any other failure, including one raised by Pay, is reported unless it is
					    // a thread abort. If the card had already been charged, a masked JSON
					    // snapshot of the basket with the stack trace is also sent from a separate
					    // task.
					    if (!(ex is ThreadAbortException)) NetworkCommons.SendBug(ex, true, "Ошибка при оплате POS");

                        if (isSuccess)
                        {
                            Task.Run(() =>
                            {
                                try // отправка снимка корзины в мультик рассылку
                                {
                                    PaymentsInBasket snapshot = PaymentLogicBasket.GetBasket().Clone();
                                    snapshot.Login = "******";
                                    snapshot.Password = "******";
                                    snapshot.ClientKey = string.Empty;
                                    ErrorTranslatorViaTelegram.Instance.OnBugReportHandler((byte) Components.ManagerApp, JsonConvert.SerializeObject(snapshot), ex.StackTrace, (uint) Guid.NewGuid().GetHashCode());
                                }
                                catch (Exception exep)
                                {
                                    Logs.AppError.Warning(exep.ToString());
                                }
                            });    
                        }                        

						// After an unexpected error the page timer is cut to 3 and the POS data is
						// cleared. After 5 s a preset funding mode leaves for the basket page.
						Commons.CurentTime = 3;

						// на всякий случай обнуляем данные о Pos
						PaymentLogicBasket.GetBasket().POS = null;
						
						Thread.Sleep(5000);

                        if (!string.IsNullOrEmpty(Commons.FundsType)) ToHome(null);
					}
				}
				finally
				{
					// Always runs: the cash captions and the total are restored, and PosActived is
					// cleared so a later card attempt can start.
					_labelsAmount[0].SetText("~Треба внести:\nВнесена сума:\nДо зарахуван.:\nКомісія:");
					_labelsAmount[1].SetText(_totalAmount + "\n0\n0\n0");
					OnChangeLanguage(ControlUtils.GlobalLang);

					// Позволяем переключаться на PosPay
					Commons.PosActived = false;

                    ClientMQ.Instance.Send(EventCreator.Terminal, EventType.Qr283, null);
                }
			}) { IsBackground = true, Name = Thread.CurrentThread.Name + "/t_109" }.Start();
        }

        /// <summary>
        /// Shows the extra fee of card or wallet payment. For example, 105.50 by card against
        /// 100.00 in cash shows 5.50. Button 0 (continue) starts MoveOnPos, and cancel does
        /// nothing.
        /// </summary>
        private void ShowMessageBoxAboutDifferentFeeEmoney(decimal neccessaryAmount)
        {
            string subString = (neccessaryAmount - PaymentLogicBasket.NeccessaryAmount).ToCurrencyString();

            MessageBox.Show(SharedElements.MessageBoxTitle, "~При безготівковій оплаті сума комісії буде на {0} грн., більше", new [] {"~Продовжити", "~Скасувати"}, index =>
            {
                if (index == 0) MoveOnPos(neccessaryAmount);
            }, 0, subString);
        }

        /// <summary>
        /// Расчет стоимости корзины для проведения ее оплаты через pos-терминал
        /// </summary>
        private decimal RecalcNeccessaryAmountForPersonalOrSimpleType()
        {
            // Adds up amount plus fee (entries 0 and 1 of CalculateAmount(true)) over every basket
            // entry; for example 100+3 and 50+1.5 give 154.5. This is allowed only while the
            // basket is open and holds no notes; otherwise it throws InvalidOperationException.
            decimal neccessaryAmount = default(decimal);

            if (PaymentLogicBasket.IsOpenedBasket && PaymentLogicBasket.GetBasket().Nominals.Count == 0)
            {               
                // перерассчет под сумму
                foreach (IPayment payment in PaymentLogicBasket.GetBasket().Payments)
                {
                    decimal[] p = payment.CalculateAmount(true);
                    // если есть комиссия для платежа, то добавляем её к итоговой стоимости
                    neccessaryAmount += p[0] + p[1];
                }
            }
            else
            {
                // выбросить ошибку, что уже есть деньги в корзине и оплата через терминал недоступна
                throw new InvalidOperationException("Нельзя переключаться на оплату картой, когда деньги уже внесены");
            }

            return neccessaryAmount;
        }

	    /// <summary>
	    /// Handles one accepted note or electronic amount. The array from AddMoneyCash is read as
	    /// [0] entered, [1] to credit, [2] fee, [3] still missing, and [4] the amount reached in
	    /// the entry at the new _nextProgress. AddMoneyCash also moves _nextProgress forward. The
	    /// method returns true on every path.
	    /// </summary>
	    internal bool ReceiveMoney(decimal nominal, MoneyType moneyType)
	    {
	        // This is the progress index before the note. Panels from here up to the new index are
	        // refreshed below.
	        int currProgress = _nextProgress;

	        // Надо ли принять деньги, решает только PaymentLogic
	        decimal[] dec = PaymentLogicBasket.AddMoneyCash(nominal, moneyType, out _nextProgress);

            // Вначале шлем сообщение о факте пополнения суммы
	        EventType evtp = EventType.Qr275;
	        if (moneyType == MoneyType.Electron) evtp = EventType.Qr276;
	        ClientMQ.Instance.Send(EventCreator.Terminal, evtp, nominal.ToCurrencyString() + " " + _chequesId);

	        Commons.CheckQuestionnaire();

	        // diff is the basket amount minus what was entered, so a negative diff is an
	        // overpayment.
	        decimal diff = PaymentLogicBasket.NeccessaryAmount - dec[0];

	        // если нет монетоприемника или есть ошибки и отображается округление суммы
	        if (Equipment.Instance.CoinAcceptor == null || !Equipment.Instance.CoinAcceptor.IsInitialized)
	        {
	            // Without a coin acceptor, the missing amount is rounded up: 12.30 gives 13 and
	            // 12.00 stays 12.
	            if (dec[3] - ((int) dec[3]) > 0)
	            {
	                _neccessaryAmount = (int) dec[3] + 1;
	            }
	            else
	            {
	                _neccessaryAmount = dec[3];
	            }

	            // Only positive fractions of diff are rounded up. For -2.5, -2.5 minus (int)(-2.5)
	            // = -2 gives -0.5, which is not above 0, so the value stays -2.5.
	            if (diff - ((int) diff) > 0)
	            {
	                diff = ((int) diff) + 1;
	            }
	        }

	        _labelsAmount[1].SetText(diff.ToCurrencyString() + "\n" + dec[0].ToCurrencyString() + "\n" +
	                                 dec[1].ToCurrencyString() + "\n" + dec[2].ToCurrencyString());

	        // After the first note Home is disabled and Pay enabled, and the card and wallet
	        // buttons are hidden. Their amount recalculation throws once notes are present.
	        _buttonToHome.Enabled = false;
	        _buttonToPay.Enabled = true;
	        _buttonPos.Visibled = false;
	        if (_buttonEMoney != null) _buttonEMoney.Visibled = false;

	        // ReSharper disable once CompareOfFloatsByEqualityOperator
	        if (dec[3] <= 0)
	        {
	            // Nothing is missing any more: the first number line is blanked and the captions
	            // switch to the "enough" text.
	            Logs.Payments.Debug("Разница между внесенной суммой и необходимой {0}", diff);

	            _labelsAmount[0].SetText("~Сума достатня\nВнесена сума:\nБуде зарахов.:\nКомісія:");
	            _labelsAmount[1].SetText("\n" + dec[0].ToCurrencyString() + "\n" +
	                                     dec[1].ToCurrencyString() + "\n" + dec[2].ToCurrencyString());
	            OnChangeLanguage(ControlUtils.GlobalLang);

	            // Если переплата большая - не создаем платеж, а выходим к предыдущему этапу
	            if (diff < 0)
	            {
	                // Останавливаем валидатор и возвращаем сдачу
	                Equipment.Instance.StopValidator();
	                // Overpayment: the validator stops and the residue is computed from the
	                // entered sum. The basket is not paid here; the screen moves to MoneyIsReady
	                // instead. A negative residue only adds debug lines for each payment.
	                PaymentLogicBasket.CalcResidue(dec[0]);
	                if (PaymentLogicBasket.Residue < 0)
	                {
	                    Logs.AppError.Debug("Возникла ошибка в определении остатка");
	                    for (int i = 0; i < PaymentLogicBasket.GetBasket().Payments.Length; i++)
	                    {
	                        Logs.AppError.Debug("total - {0}, pay - {1}, fee - {2}",
	                                            PaymentLogicBasket.GetBasket().Payments[i].TotalAmount,
	                                            PaymentLogicBasket.GetBasket().Payments[i].PayAmount,
	                                            PaymentLogicBasket.GetBasket().Payments[i].TotalAmount);
	                    }
	                }
	                // The payment returned by CheckContract.GetPaymentForCancel is added to the
	                // residue before the page changes.
	                PaymentLogicBasket.AppendResidue(CheckContract.GetPaymentForCancel());
	                InterfaceSettings.SetCurentPage(Terminal.Entities.InterfacePage.MoneyIsReady);

	                return true;
	            }
	            // When the amount is covered exactly, the basket is paid at once, and Pay stays
	            // disabled against a second tap.
	            _buttonToPay.Enabled = false;
	            Pay();
	        }
	        else
	        {
	            // While money is still missing, only the first caption changes. The numbers were
	            // already written above.
	            _labelsAmount[0].SetText("~Ще треба внес.:\nВнесена сума:\nБуде зарахов.:\nКомісія:");
	        }

	        OnChangeLanguage(ControlUtils.GlobalLang);

	        // Panels before the new index are filled to MaxStep and show their full amount. The
	        // panel at the new index shows dec[4], and its level is dec[4]*100 truncated, so
	        // 12.345 gives 1234.
	        for (int i = currProgress; i <= _nextProgress; i++) // вывод прогресса по платежам
	        {
	            if (i == _nextProgress) // платеж, в котором была изменена итоговая сумма
	            {
	                _progressBars[i].CurrentLevel = (int) (dec[4]*100);
	                _progressBars[i].Amount = dec[4].ToCurrencyString();
	            }
	            else // остальные платежи, не затрагиваемые разными суммами на прогресс панели
	            {
	                _progressBars[i].CurrentLevel = _progressBars[i].MaxStep;
	                _progressBars[i].Amount = _payments[i].CalculateAmount(false)[0].ToCurrencyString();
	            }
	        }

	        // ReSharper disable once CompareOfFloatsByEqualityOperator
	        if (_progressBars[_nextProgress].Rect.Y > 600 && _progressBars.Last().Rect.Y > 790)
	        {
	            // When the current row is below y 600 and the last row below 790, every row moves
	            // up 80 under the lock, at least once, until the current row is above 800. For
	            // example, a current row at 680 moves once to 600.
	            lock (_locking)
	            {
	                while (true)
	                {
	                    for (byte i = 0; i < _progressBars.Length; i++)
	                    {
	                        _progressBars[i].Offset(0, -80);
	                    }

	                    if (_progressBars[_nextProgress].Rect.Y < 800)
	                    {
	                        break;
	                    }
	                }
	            }
	        }

	        return true;
	    }

	    /// <summary>
	    /// Disables Pay and runs the basket payment, waiting for parallel operations, then clears
	    /// the basket screen's panels. It is called from the note, card, wallet, timer and button
	    /// paths, some of them on worker threads.
	    /// </summary>
	    private void Pay()
		{
			// Отключаем кнопку
			_buttonToPay.Enabled = false;
			Logs.Payments.Info("Проводим корзину платежей {0}", PaymentLogicBasket.GetBasket().PackageId);
			RunPay(true);
			Basket.Instance.ClearPanels();
		}

		/// <summary>
		/// Вернуться к предыдущему экрану с возвратом денег
		/// </summary>
		private void ToHome(Control control)
		{
			// Home is disabled at once so repeated taps cannot trigger a second change of page.
			_buttonToHome.Enabled = false;
			Equipment.Instance.StopValidator();

			InterfaceSettings.SetCurentPage(InterfacePage.Basket);
		}

		/// <summary>
		/// Сделать предварительные проверки перед конвертацией
		/// </summary>
		private void VerifyMinAmount(Control control)
		{
			// A value above 0 means the rounded missing amount is still positive. The warning
			// shows the discount text when a basket discount is set and there are more than 2
			// payments; otherwise it shows the minimum, using _neccessaryAmount as the argument.
			// Button 1 pays anyway.
			if (0 < _neccessaryAmount)
			{
				string mess;
				if (ApplicationConfig.Instance.PaySettings.DiscountForBasket > 0 && PaymentLogicBasket.GetBasket().Payments.Length > 2)
					mess = "~Знижка на комісію діє при проведені від 3-х платежів.\nКомісія буде перерахована";
				else
				{
					mess = "~Недостатня сума для зарахування.\nТреба як мінімум {0} грн. для зарахування";
				}

				MessageBox.Show(SharedElements.MessageBoxTitle, mess, new[] { "~Додати грошей", "~Все одно\nсплатити" }, index =>
				{
					if (index == 1) Pay();
				}, 0, _neccessaryAmount);
			}
			else
			{
				// The Enabled check followed by disabling stops a second tap from starting Pay
				// twice.
				if (!_buttonToPay.Enabled) return;
				_buttonToPay.Enabled = false;				
				Pay();
			}
		}

		/// <summary>
		/// Distributes the entered money over the payments, unless this was already done (for
		/// example on the wallet path). Then, on a worker thread, it stops the validator unless
		/// this is a card payment with no notes, and calls Commons.PayBasket. Errors are reported,
		/// not rethrown.
		/// </summary>
		private static void RunPay(bool waitParallelOperation)
		{
            if (!PaymentLogicBasket.GetBasket().IsDistributed)
                PaymentLogicBasket.DistributeMoney(PaymentLogicBasket.GetBasket());

		    // блокировка прийма денег под платежи в случае формирования чека, либо внесения наличных денг до полной оплаты корзины
		    string threadName = Thread.CurrentThread.Name;
		    Task.Run(() =>
		                 {
		                     try
		                     {
		                         Thread.CurrentThread.SetName(threadName + "/t_110");

                                 // The validator is stopped when there is no POS data, or when
                                 // notes were entered even though POS data exists.
                                 if (PaymentLogicBasket.GetBasket().POS == null || PaymentLogicBasket.GetBasket().Nominals.Count > 0)
									 Equipment.Instance.StopValidator();

		                         Commons.PayBasket(waitParallelOperation);
		                     }
		                     catch (Exception ex)
		                     {
		                         NetworkCommons.SendBug(ex, true, "Ошибка при начале формирования платежа корзины");
		                 }
		             });
        }

		/// <summary>
		/// Создание панелей с иконками с прогрессбарами для каждого платежа в корзине
		/// </summary>
		private void CreateProgressPanels()
		{
			// Builds one ProgressPanel per basket entry and, in the same pass, sets _firstCheckId,
			// _isEMoneyButton and the card profile. The wallet button stays allowed only if every
			// entry's item has EMoney other than 0. _profile is cleared at the start and set only
			// at the end, when a POS terminal exists and all entries share one Mcc.
			Item item;
			_profile = null;
			_mcc = 0;
			bool allPayementInOnePos = false;
			_firstCheckId = null;
			// максимальное кол-во визуализуемых панелек = 7
			int max = _payments.Length < 7 ? _payments.Length : 7;
			// The panel height fits up to seven rows: 7 entries give 7*80+30 = 590. More entries
			// scroll instead of making the panel taller.
			_panelPayments = new Panel(30, 220, 500, max * 80 + 30, PanelType.RoundedRect313, ButtonZoomableRadius.Big20);
			_panelPayments.Color = new Color(0, 0, 0, 90);

            _isEMoneyButton = true;
			for (ushort i = 0; i < _payments.Length; i++)
			{
				// Row i starts at y 240+80i, so the third row is at 400. The panel's maximum is
				// the entry's desired amount.
				_progressBars[i] = new ProgressPanel(50, 240 + (80 * i), (float)_payments[i].DesiredAmount);

				if (_payments[i] is PaymentReduced)
				{
                    PaymentReduced payment = _payments[i] as PaymentReduced;
				    // _firstCheckId comes from the first entry. For a bundle, the first member's
				    // cheque id is used.
				    if (_firstCheckId == null) _firstCheckId = payment.ChequeId;

				    // В приоритете стоят заранее сформированные реквизиты (получаемые из взаимодействия VirtualPrinter и эмуляцией
                    // шаблонов в StorageProvider на основе эталона), если эти данные готовы, реквизиты формируются на их основе,
                    // иначе - проверяются на наличие стартового формирования реквизитов на клиенте с последующей проверкой на предмет
                    // получения их из соединения с сервером.
                    if (payment.DisplayData != null && payment.DisplayData.ContainsKey("Account"))
                    {
                        // When DisplayData has non-empty "text", its lines follow the "Account"
                        // lines; otherwise only the "Account" lines are used.
                        if (payment.DisplayData.ContainsKey("text") && !string.IsNullOrEmpty(payment.DisplayData["text"]))
                        {
                            List<string> all = new List<string>(payment.DisplayData["Account"].Split('\n'));
                            all.AddRange(payment.DisplayData["text"].Split('\n'));
                            _progressBars[i].Requisites = all.ToArray();
                        }
                        else
                            _progressBars[i].Requisites = payment.DisplayData["Account"].Split('\n');
                    }
                    else
                    {
                        // Without prepared display data, the mediator's substitution is used if it
                        // is not null; otherwise the raw requisites are used.
                        string[] mediadorRequisites = Terminal.Mediator.Common.Instance.CreateSubtitution(payment.ItemId, payment.Requisites);
                        _progressBars[i].Requisites = mediadorRequisites != null ? mediadorRequisites : payment.Requisites;
                    }

				    item = ApplicationConfig.Instance.Dictionaries.GetItem(payment.ItemId);
                    if (item.EMoney == 0) _isEMoneyButton = false;

                    // Setting the image may throw. The fallback passes a name key built from the
                    // item id to Item.
                    try
					{
						_progressBars[i].Image = item.Image;
					}
					catch (Exception)
					{
						_progressBars[i].Item("~~ItemName_" + item.Id);
					}

					// Для POS только ...
					if (Equipment.Instance.PosTerminal != null)
					{
						// The first entry fixes _mcc if its item has Mcc and Pos above 0 and a
						// configured merchant; otherwise allPayementInOnePos becomes true. Any
						// later entry with zero Mcc or Pos, an unknown merchant or a different Mcc
						// also sets it. Once true, it stays true, and no profile is chosen.
						if (i == 0)
						{
							// первый - только если название известно
							if (item.Mcc > 0 && item.Pos > 0 &&
							    ApplicationConfig.Instance.PosMerchants.FirstOrDefault(x => x.Mcc == item.Mcc) !=
							    null)
							{
								_mcc = item.Mcc;
							}
							else allPayementInOnePos = true;
						}
						else
						{
							// остальные лишь того же типа, что первый, иначе расчет отправится по наибольшей комиссии
							if (!allPayementInOnePos &&
							    (item.Mcc == 0 || item.Pos == 0 ||
							     ApplicationConfig.Instance.PosMerchants.FirstOrDefault(x => x.Mcc == item.Mcc) == null ||
							     _mcc != item.Mcc))
							{
								allPayementInOnePos = true;
							}
						}
					}
				}
				else
				{
					// A bundle shows its name as its only requisite line and takes its item from
					// its first member. The same Mcc rules as above then apply.
					PaymentsBundle bundle = _payments[i] as PaymentsBundle;
                    if (_firstCheckId == null) _firstCheckId = bundle.Payments[0].ChequeId;

                    _progressBars[i].Requisites = new [] {bundle.Name};
					item = ApplicationConfig.Instance.Dictionaries.GetItem(bundle.Payments[0].ItemId);
                    if (item.EMoney == 0) _isEMoneyButton = false;

                    try
					{
						_progressBars[i].Image = item.Image;
					}
					catch (Exception)
					{
						_progressBars[i].Item("~~bundle" + bundle.Name);
					}

					// Для POS только ...
					if (Equipment.Instance.PosTerminal != null)
					{
						if (i == 0)
						{
							// первый - только если название известно
							if (item.Mcc > 0 && item.Pos > 0 &&
							    ApplicationConfig.Instance.PosMerchants.FirstOrDefault(x => x.Mcc == item.Mcc) !=
							    null)
							{
								_mcc = item.Mcc;
							}
							else allPayementInOnePos = true;
						}
						else
						{
							// остальные лишь того же типа, что первый, иначе расчет отправится по наибольшей комиссии
							if (!allPayementInOnePos &&
							    (item.Mcc == 0 || item.Pos == 0 ||
							     ApplicationConfig.Instance.PosMerchants.FirstOrDefault(x => x.Mcc == item.Mcc) == null ||
							     _mcc != item.Mcc))
							{
								allPayementInOnePos = true;
							}
						}
					}
				}
			}
			
			// выбираем mcc мерчанта для проведения pos-платежа
			if (Equipment.Instance.PosTerminal != null)
			{
				// SingleOrDefault throws InvalidOperationException if two merchants share the Mcc.
				// The merchant's Cliche becomes _profile, and Initialize shows the card button
				// only when it is set.
				if (allPayementInOnePos == false)
				{
					PosMerchant merchant = ApplicationConfig.Instance.PosMerchants.SingleOrDefault(x => x.Mcc == _mcc);
					_profile = merchant?.Cliche;
				}
				else _profile = null;
			}
		}

		/// <summary>
		/// Tells the customer the note acceptor is down and card payment is possible. The dialog
		/// has an OK button and a 15000 timeout argument.
		/// </summary>
		internal static void ShowWarningAboutValidatorError()
		{
			MessageBox.Show(SharedElements.MessageBoxTitle, "~В даний момент банкнотоприймач не працює.\n\nМожлива оплата карткою", XNA.Controls.MessageBoxButtons.Ok, null, 15000);		
		}

        /// <summary>
        /// Отображение формы для взаимодействия с Альфа-банком
        /// </summary>
        /// <param name="control"></param>
        public void SwitchOnEMAlfaBank(Control control)
        {
            // Runs the same fee check as SwitchOnPos before the wallet payment, and also throws
            // when notes are already in the basket.
            Logs.Payments.Info("Выбрано оплата E-money");

            decimal neccessaryAmount = RecalcNeccessaryAmountForPersonalOrSimpleType();
            
            if (neccessaryAmount > PaymentLogicBasket.NeccessaryAmount && string.IsNullOrEmpty(Commons.FundsType))
            {
                string subString = (neccessaryAmount - PaymentLogicBasket.NeccessaryAmount).ToCurrencyString();

                MessageBox.Show(SharedElements.MessageBoxTitle, "~При безготівковій оплаті сума комісії буде на {0} грн., більше", new[] { "~Продовжити", "~Скасувати" }, index =>
                {
                    if (index == 0 ) MoveToEMAlfaBank();
                }, 0, subString);
            }
            else
                MoveToEMAlfaBank();
        }

        private void MoveToEMAlfaBank()
        {
            // Runs on the caller's thread. Exceptions are reported, and the finally block always
            // switches the amount helper back to notes.
            try
            {
                // The wallet payment runs only when the current payment holds no nominals;
                // otherwise only the finally block runs.
                if (PaymentProvider.CurrentPayment.Nominals.Count == 0)
                {
                    bool isSuccess = false;
                    Dictionary<uint, float> paymentForEMoney = GetDictionaryForEMoneyPay();

                    if (paymentForEMoney == null || paymentForEMoney.Count == 0)
                    {
                        Logs.Main.Warning("Не сформированы данные для запроса");
                        return;
                    }

                    // The phone is taken from the personal session ident if a session is open,
                    // else from the last mobile number, else it is empty.
                    string phone = PersonalPaymentLogic.IsOpenedSession
                        ? PersonalPaymentLogic.Ident.ToString()
                        : string.IsNullOrEmpty(Commons.LastMobileNumber) ? string.Empty : Commons.LastMobileNumber;

                    // The API receives ChangePaymentStatusSaveDB as a callback together with the
                    // payment id, so the basket can be stored while the wallet call is in
                    // progress.
                    Action<int> saveToDbAction = ChangePaymentStatusSaveDB;

                    int paymentId = 0;
                    InterfacePage lastPage = InterfaceSettings.CurentPage;
                    string error;

                    isSuccess = AuthorizationAPI.Instance.PayAlfaBankElectronicMoney(phone, paymentForEMoney, lastPage,
                                                                                     out error, ref paymentId,
                                                                                     saveToDbAction);
                    // Money is distributed with the returned id whether or not the payment
                    // succeeded. On failure IsDistributed is reset below, so cash can later be
                    // distributed afresh.
                    DistributingMoneyForEMoneyAlfaBank(paymentId);

                    // Success needs both the success flag and a positive id. The basket is stored
                    // as PersonalSuccess before Pay runs.
                    if (isSuccess && paymentId > 0)
                    {
                        Logs.Payments.Info("Платеж проведен на Альфа кошельке {0}", paymentId.ToString());
                        PaymentLogicBasket.GetBasket().Status = PaymentStatus.PersonalSuccess;
                        TotalStorage.Instance.PaymentsGroupData.StoreAllPayments(PaymentLogicBasket.GetBasket());
                        TotalStorage.Instance.PaymentsGroupData.Store(PaymentLogicBasket.GetBasket());
                        Pay();
                    }
                    else
                    {
                        // A failure that still returned an id shows a 6000 timeout message,
                        // including the error text when there is one.
                        if (!isSuccess && paymentId > 0)
                        {
                            Logs.Payments.Info("Платеж не был проведен {0}. {1}", paymentId, !string.IsNullOrEmpty(error) && error.Length > 0 ? error : string.Empty);

                            if (!string.IsNullOrEmpty(error))
                                MessageBox.ShowModal(SharedElements.MessageBoxTitle, "~Списання коштів не було здійснено. {0}", XNA.Controls.MessageBoxButtons.Ok, null, 6000, error);
                            else
                                MessageBox.ShowModal(SharedElements.MessageBoxTitle, "~Списання коштів не було здійснено. {0}", XNA.Controls.MessageBoxButtons.Ok, null, 6000);
                        }
                        else
                            Logs.Payments.Info("Платеж не проведен");

                        // Resetting IsDistributed makes RunPay distribute the basket again if the
                        // customer later pays in cash.
                        PaymentLogicBasket.GetBasket().IsDistributed = false;

                        // Without a preset, the screen comes back to this page if it left. With
                        // the "e-money" preset the validator is stopped.
                        if (InterfaceSettings.CurentPage != InterfacePage.EnterMoneyForBasket && string.IsNullOrEmpty(Commons.FundsType)) InterfaceSettings.SetCurentPage(InterfacePage.EnterMoneyForBasket);
                        if (Commons.FundsType == "e-money") Equipment.Instance.StopValidator();
                    }
                }
            }
            catch (Exception ex)
            {
                NetworkCommons.SendBug(ex, true, "Ошибка при оплате EMonay");
            }
            finally
            {
                // This runs even after an early return or an exception, so the amount helper
                // always ends on notes.
                CalcExactlyAmount.ForPayType = PayTypeInCalc.Note; // принудительный перевод на купюры
            }
        }

        /// <summary>
        /// Получение данных необходимых для сформирования запроса на проведения платежа с помощью электронного кошелька
        /// </summary>
        private Dictionary<uint, float> GetDictionaryForEMoneyPay()
        {
            // Builds a map from cheque id (parsed as uint) to amount plus fee as float; entries
            // whose ChequeId does not parse are skipped. For example, cheque "1024" with 100 and a
            // fee of 2 gives {1024: 102}. Dictionary.Add throws ArgumentException on a repeated
            // id, and the catch in MoveToEMAlfaBank reports it.
            Dictionary<uint, float> dictionaryForEMoney = new Dictionary<uint, float>();

            foreach (IPayment payment in PaymentLogicBasket.GetBasket().Payments)
            {
                if (payment is PaymentReduced)
                {
                    PaymentReduced report = payment as PaymentReduced;
                    uint fiskId;
                    // Single payments add one entry using their own CalculateAmount.
                    if (report != null && uint.TryParse(report.ChequeId, out fiskId))
                    {
                        decimal[] dict = payment.CalculateAmount(true);
                        decimal newSum = dict[0] + dict[1];
                        dictionaryForEMoney.Add(fiskId, (float)newSum);
                    }
                }
                else if (payment is PaymentsBundle)
                {
                    PaymentsBundle bundlePayments = payment as PaymentsBundle;
                    // Bundle members are added one by one, each under its own cheque id.
                    foreach (PaymentReduced report in bundlePayments.Payments)
                    {
                        uint fiskId;
                        if (report != null && uint.TryParse(report.ChequeId, out fiskId))
                        {
                            // For a bundle, each cheque gets its own sum with fee.
                            decimal[] dict = report.CalculateAmount(true);
                            decimal newSum = dict[0] + dict[1];
                            dictionaryForEMoney.Add(fiskId, (float)newSum);
                        }
                    }
                }
            }

            return dictionaryForEMoney;
        }

        /// <summary>
        /// Привязывает id транзакции в базе данных Альфа банка к платежу(ОБЯЗАТЕЛЬНО должен быть уже сформирован Id группы товаров)
        /// </summary>
        /// <param name="eMoneyId"> id транзакции в базе данных Альфа банка</param>
        private void SetIdEMoneyTransactionAllPaymentsInBusket(int eMoneyId)
        {
            // The wallet id is set on every payment, including each member of a bundle, so all
            // stored records carry the same transaction id.
            foreach (IPayment payment in PaymentLogicBasket.GetBasket().Payments)
            {
                if (payment is PaymentReduced)
                {
                    (payment as PaymentReduced).EMoneyPaymentId = eMoneyId;
                }
                else if (payment is PaymentsBundle)
                {
                    PaymentsBundle bundlePayments = payment as PaymentsBundle;
                    foreach (PaymentReduced report in bundlePayments.Payments)
                    {
                        report.EMoneyPaymentId = eMoneyId;
                    }
                }
            }
        }

        /// <summary>
        /// Смена статуса корзины и сохранения её в базу
        /// </summary>
        /// <param name="eMoneyId">идентификатор платежа в электронном кошельке</param>
        private void ChangePaymentStatusSaveDB(int eMoneyId)
        {
            // This callback makes sure a package id exists, distributes the money under the wallet
            // id, and sets status EMoneyPay for a non-zero id or NotStatus for 0 before storing
            // the payments and the basket.
            if (PaymentLogicBasket.GetBasket().PackageId == 0)
                PaymentLogicBasket.GetBasket().GeneratePackageId(ApplicationConfig.Instance.Point.Id);

            PaymentLogicBasket.GetBasket().EncashmentGuid = 0;
            DistributingMoneyForEMoneyAlfaBank(eMoneyId);

            PaymentLogicBasket.GetBasket().Status = eMoneyId == 0 ? PaymentStatus.NotStatus : PaymentStatus.EMoneyPay;
            TotalStorage.Instance.PaymentsGroupData.StoreAllPayments(PaymentLogicBasket.GetBasket());
            TotalStorage.Instance.PaymentsGroupData.Store(PaymentLogicBasket.GetBasket());
        }

        /// <summary>
        /// Распределение денег среди платежей в корзине в случае оплаты электронными деньгами
        /// </summary>
        /// <param name="uniqueEMoneyPaymentId">идентификатор платежа в кошельке банка Альфа</param>
        private void DistributingMoneyForEMoneyAlfaBank(int uniqueEMoneyPaymentId)
        {
            // присваиваем идентификатор транзакции электронного кошелька всем платежам в корзине
            PaymentLogicBasket.GetBasket().EMoneyPaymentId = uniqueEMoneyPaymentId;
            SetIdEMoneyTransactionAllPaymentsInBusket(uniqueEMoneyPaymentId);

            // Получаем сумму к оплате
            PaymentsInBasket basket = PaymentLogicBasket.GetBasket();

            basket.EncashmentGuid = 0;
            // The total is recomputed with fees, as in
            // RecalcNeccessaryAmountForPersonalOrSimpleType.
            decimal amount = default(decimal);
            foreach (IPayment payment in basket.Payments)
            {
                decimal[] dict = payment.CalculateAmount(true);
                amount += dict[0] + dict[1];
            }

            // Распределяем всю сумму по заготовленным пакетам платежей (уменьшаем текущую сумму amount при распределении)
            for (short i = 0; i < basket.Payments.Length; i++)
            {
                // amount is passed by ref, so each entry takes its share and leaves the rest for
                // the next in basket order. For example, 154.5 over shares of 103 and 51.5 leaves
                // 51.5 after the first. GroupId copies the basket's package id.
                basket.Payments[i].DistributeMoney(ref amount, true, 0);
                basket.Payments[i].GroupId = basket.PackageId;
            }

            // With IsDistributed set, RunPay skips its own distribution of the money.
            basket.IsDistributed = true;
        }

        /// <summary>
        /// Большой метод для проведения определенного действия в зависимости от присланного режима запроса клиента
        /// </summary>
        private void ModeWayPaymentPos()
        {
            // "cash" hides the card and wallet buttons and starts the validator under the same
            // authorization rule as after a failed card attempt. "pos" switches to card payment on
            // a worker thread and logs any exception. Any other value, "e-money" included, does
            // nothing here.
            if (Commons.FundsType == "cash")
            {
                _buttonPos.Visibled = false;
                if (_buttonEMoney != null) _buttonEMoney.Visibled = false;

                //===Запускаем валидатор только если нет других ограничений по приему денег ===//
                if(PaymentLogicBasket.GetBasket().PayMethodAvailable != PayType.Pos &&
                    (!PaymentLogicBasket.GetBasket().Payments.Any(x => x.NeedAuth) ||
                     PaymentLogicBasket.GetBasket().ConfirmCode != null))
                {
                    Equipment.Instance.StartValidator();
                }
            }
            else if (Commons.FundsType == "pos")
            {
                string threadName = Thread.CurrentThread.Name;
                // Runs off the calling thread because SwitchOnPos may show a confirmation dialog
                // or throw when notes are already present.
                Task.Run(() =>
                {
                    try
                    {
                        Thread.CurrentThread.SetName(threadName + "/t_111");
                        SwitchOnPos(null);
                    }
                    catch (Exception ex)
                    {
                        Logs.AppError.Warning(ex.ToString());
                    }
                });
            }
        }
        #endregion
    }
}
