/*
 * Shows the error or check-result screen and routes the customer onward from it. Initialize reads
 * an optional dictionary of callback, status and package and picks the message. It then rebuilds
 * the control list that Update and Draw walk each frame. ButtonClick handles every button: it
 * either invokes the caller's callback or navigates to another page itself. For the Diia case, it
 * requests a link, shows a QR panel, and polls for approval on a pool thread. Once approved, it
 * writes payment limits into the current payment or package and continues the check.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Terminal.Entities;
using Terminal.Logic.Payments;
using Terminal.Mediator;
using Terminal.Providers.Processing;
using Terminal.Service.Loging;
using XNA.Controls;
using XNA.Themes;

namespace Terminal.Payment.UI
{
    /// <summary>
    /// Сообщение об ошибке и результат тестовой проверки
    /// </summary>
    internal class ErrorVerify : Screen
    {
        #region ctor

        /// <summary>
        /// The private constructor builds the label and three buttons once, all sharing the same
        /// ButtonClick handler, which tells them apart by Name. Which of these controls appear is
        /// decided per visit in Initialize, so the list starts empty.
        /// </summary>
        private ErrorVerify() : base(InterfacePage.ErrorVerify)
        {
            _labelResult = new(70, 350, Theme.Instance.GetLabelColor(LabelPurpose.Existing), Fonts.OpenSansBold43);

            _buttonToHome = new(30, 860, 320, 90, ButtonZoomableRadius.All);
            _buttonToHome.Font = Fonts.OpenSansBold18;
            _buttonToHome.SetText("~МЕНЮ");
            _buttonToHome.Unit = nameof(ErrorVerify);
            _buttonToHome.Name = "Home";
            _buttonToHome.UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.Start);
            _buttonToHome.UsualTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.Start);
            _buttonToHome.OnClickAsync += ButtonClick;

            _buttonToChangeRequisite = new(930, 860, 320, 90, ButtonZoomableRadius.All);
            _buttonToChangeRequisite.Font = Fonts.OpenSansBold18;
            _buttonToChangeRequisite.SetText("~НАЗАД");
            _buttonToChangeRequisite.Unit = nameof(ErrorVerify);
            _buttonToChangeRequisite.Name = "Backward";
            _buttonToChangeRequisite.UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.Small);
            _buttonToChangeRequisite.UsualTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.Small);
            _buttonToChangeRequisite.OnClickAsync += ButtonClick;

            // TryAgain is the only button given no colours before its text is set, and the only
            // one with HoldTimeBeforeNext.
            _buttonTryAgain = new(480, 860, 320, 90, ButtonZoomableRadius.All);
            _buttonTryAgain.SetText("~СПРОБУВАТИ ЩЕ РАЗ");
            _buttonTryAgain.HoldTimeBeforeNext = true;
            _buttonTryAgain.Unit = nameof(ErrorVerify);
            _buttonTryAgain.Name = "TryAgain";
            // The chained assignment gives the pressed state the same colours as the usual state,
            // so pressing TryAgain does not change its look.
            _buttonTryAgain.PressedBackColor = _buttonTryAgain.UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.Start);
            _buttonTryAgain.PressedTextColor = _buttonTryAgain.UsualTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.Start);
            _buttonTryAgain.Font = Fonts.OpenSansBold18;
            _buttonTryAgain.OnClickAsync += ButtonClick;

            _controls = new List<Control>();
        }

        /// <summary>
        /// The static constructor creates the single instance. A failure is logged as fatal and
        /// rethrown, so the type's initialization fails and Instance cannot be reached.
        /// </summary>
        static ErrorVerify()
        {
            try
            {
                Instance = new();
            }
            catch (Exception ex)
            {
                Logs.AppError.Fatal(ex.ToString());
                throw;
            }
        }

        #endregion

        #region variables

        private Label _labelResult;
        /// <summary>
        /// The order of this list is both the draw order and the click-test order; Initialize
        /// clears and refills it on every visit.
        /// </summary>
        private readonly List<Control> _controls;

        private ButtonZoomable _buttonToChangeRequisite;
        private ButtonZoomable _buttonToHome;
        private ButtonZoomable _buttonTryAgain;

        /// <summary>
        /// The QR panel is created only by the Diia flow. Neither Initialize nor Remove clears it,
        /// so once created it stays referenced and drawn across visits.
        /// </summary>
        private QrPanel _qrPanel;
        /// <summary>
        /// The callback is replaced only when the parameter has a "callback" key; otherwise it
        /// keeps its value until Remove sets it to null.
        /// </summary>
        private Action<bool> _callback;
        private PaymentStatus _paymentStatus;
        /// <summary>
        /// This flag is true only when the caller passed a "status" key. It makes the message come
        /// from _paymentStatus instead of PaymentProvider.CheckAnswer.
        /// </summary>
        private bool _isPaymentStatus;
        /// <summary>
        /// The package is cleared on every Initialize and set only for RangeOfLoadBalance, so the
        /// Diia branch uses the single current cheque whenever it is null.
        /// </summary>
        private Package6 _pack;

        #endregion

        #region properties

        /// <summary>
        /// Remove resets PreviousPage to Start and AnswerMessage to empty, so callers must set them
        /// again before each visit.
        /// </summary>
        internal InterfacePage PreviousPage { get; set; }
        internal string AnswerMessage { get; set; }

        #endregion

        internal static ErrorVerify Instance { get; }

        /// <summary>
        /// Initialize returns false only for OperationHasNoStatus, after it has already passed
        /// control to the callback or the start page. Every other path builds the screen and
        /// returns true.
        /// </summary>
        internal override bool Initialize(object parameter)
        {
            _pack = null;
            // A parameter that is not a string-keyed dictionary becomes null, and then none of the
            // keys below are read.
            Dictionary<string, object> dic = parameter as Dictionary<string, object>;
            if (dic != null && dic.ContainsKey("callback"))
                _callback = dic["callback"] as Action<bool>;
            if (dic != null && dic.ContainsKey("status"))
            {
                // The stored value is unboxed directly, so any value other than a PaymentStatus
                // throws InvalidCastException here.
                _paymentStatus = (PaymentStatus)dic["status"];
                _isPaymentStatus = true;
            }
            else
            {
                // Without a status the field falls back to ServiceUnavailable, but the false flag
                // sends message selection to the check answer instead.
                _paymentStatus = PaymentStatus.ServiceUnavailable;
                _isPaymentStatus = false;
            }

            // ButtonClick disables these two buttons while it navigates, so each new visit has to
            // enable them again.
            _buttonToHome.Enabled = true;
            _buttonToChangeRequisite.Enabled = true;

            // Label, Home and Backward are always present. TryAgain is added only for a check
            // Error, and the Diia button only for RangeOfLoadBalance.
            _controls.Clear();
            _controls.Add(_labelResult);
            _controls.Add(_buttonToHome);
            _controls.Add(_buttonToChangeRequisite);

            string textInfo = null;

            // An empty AnswerMessage selects one of the fixed texts. A non-empty one is wrapped
            // and centred on both axes instead.
            if (string.IsNullOrEmpty(AnswerMessage))
            {
                // An answer value outside these four cases leaves textInfo null, so the label
                // keeps whatever text it held before.
                if (!_isPaymentStatus)
                    switch (PaymentProvider.CheckAnswer.Answer)
                    {
                        case CheckIdentAgregateAnswerType.Error:
                            {
                                textInfo = "~Не вдалося перевірити реквізит\nСпробуйте через 20 секунд";
                                // This is the only place TryAgain joins the controls, so a retry
                                // is offered only when the check itself failed.
                                _controls.Add(_buttonTryAgain);
                                Logs.Payments.Info("Не удалось проверить реквизит. Попробуйте через минуту");
                            }
                            break;
                        case CheckIdentAgregateAnswerType.Unavailable:
                            {
                                textInfo = "~Сервіс тимчасово не доступний";
                                Logs.Payments.Info("Сервис временно недоступен");
                            }
                            break;
                        case CheckIdentAgregateAnswerType.NotFound:
                            {
                                textInfo = "~Абонент не знайдений";
                                Logs.Payments.Info("Абонент не найден");
                            }
                            break;
                        case CheckIdentAgregateAnswerType.Lock:
                            {
                                textInfo = "~Даному абоненту заборонено\nпоповнювати рахунок";
                                Logs.Payments.Info("Данному абоненту запрещено пополнять счет");
                            }
                            break;
                    }
                else switch (_paymentStatus)
                    {
                        case PaymentStatus.ServiceUnavailable:
                            {
                                textInfo = "~Сервіс тимчасово не доступний";
                                Logs.Payments.Info("Сервис временно недоступен");
                            }
                            break;
                        case PaymentStatus.UnableLoadData:
                            {
                                textInfo = "~Не вдалося завантажити дані\nПовторіть спробу через хвилину";
                                Logs.Payments.Info("Не удалось загрузить данные. Попробуйте через минуту");
                            }
                            break;
                        case PaymentStatus.LoadOperatorError:
                            {
                                textInfo = "~Не вдалося отримати дані\nСпробуйте через хвилину";
                                Logs.Payments.Info("Не удалось загрузить оператор. Попробуйте через минуту");
                            }
                            break;
                        case PaymentStatus.OperationHasNoStatus:
                            {
                                // The page is left before the screen is shown. callback(true)
                                // takes the same route as the Home button, and the false result
                                // tells the caller not to show the screen.
                                Logs.AppError.Warning("Не заданий статус операції");
                                if (_callback is not null)
                                    _callback(true);
                                else
                                    InterfaceSettings.SetCurentPage(InterfacePage.Start, true);
                                return false;
                            }
                    }

                // The label is touched only when a case matched, so an unmatched status leaves the
                // previous text and formatter in place.
                if (textInfo is not null)
                {
                    // The formatter re-centres horizontally every time text is set, keeping the
                    // top at 350. For example, a window 1280 wide and text 600 wide gives x =
                    // (1280 - 600) / 2 = 340.
                    _labelResult.SetSpecialFormatter((arg) =>
                    {
                        string text = ControlHelper.TextCentering(arg, _labelResult.Font, out var textSize);
                        _labelResult.SetPosition((GraphicInstance.Window.Width - (int)textSize.X) / 2, 350);
                        return text;
                    });
                    _labelResult.SetText(textInfo);
                }
            }
            else
            {
                Vector2 textSize = default;
                // labelY is the measured height of the whole unwrapped message. It picks the
                // branch and, divided, the wrap width.
                int labelY = (int)(_labelResult.Font.MeasureString(AnswerMessage).Y);
                int maxWidth;
                // Tall messages are wrapped at 1080 and cut to four lines. Worked cases for the
                // else branch: labelY 1500 gives 750, raised to 1000; labelY 2100 gives 1050;
                // labelY 3000 gives 1000. Every path ends with a width from 1000 to 1080.
                if (labelY > 3240)
                {
                    maxWidth = 1080;
                    textInfo = ControlHelper.TextBlockLeftAlign(AnswerMessage, maxWidth, _labelResult.Font);
                    string[] textLines = textInfo.Split('\n');
                    // Only the first four wrapped lines are kept, and "..." is appended to the end
                    // of the fourth.
                    if (textLines.Length > 4)
                        textInfo = string.Join("\n", textLines, 0, 4) + "...";
                    textInfo = ControlHelper.TextCentering(textInfo, _labelResult.Font, out textSize);
                }
                else
                {
                    if (labelY > 2160)
                        maxWidth = labelY / 3;
                    else
                        maxWidth = labelY / 2;
                    if (maxWidth < 1000) maxWidth = 1000;
                    textInfo = ControlHelper.TextBlockLeftAlign(AnswerMessage, maxWidth, _labelResult.Font);
                    textInfo = ControlHelper.TextCentering(textInfo, _labelResult.Font, out textSize);
                }

                // Unlike the fixed-text path, server text is centred vertically as well, using the
                // size measured by TextCentering.
                _labelResult.SetPosition((GraphicInstance.Window.Width - (int)textSize.X) / 2, (GraphicInstance.Window.Height - (int)textSize.Y) / 2);
                _labelResult.SetText(textInfo);
            }

            // RangeOfLoadBalance adds the Diia button, whose clicks reach the "Diia" branch of
            // ButtonClick through the same handler.
            if (_paymentStatus == PaymentStatus.RangeOfLoadBalance)
            {
                _controls.Add(SharedElements.GetButtonForDiia(ButtonClick));

                // The package is read only for this status, and the Diia branch then requests a
                // link for all of its cheques instead of one.
                if (dic != null && dic.ContainsKey("package"))
                    _pack = dic["package"] as Package6;

                // Because the status switch has no case for this status, this is where its text
                // comes from when no server message was given.
                if (string.IsNullOrEmpty(AnswerMessage))
                {
                    Logs.Payments.Info("Данному абоненту запрещено пополнять счет, но предлагается авторизоваться через \"Дія\"");
                    _labelResult.SetSpecialFormatter((arg) =>
                    {
                        string text = ControlHelper.TextCentering(arg, _labelResult.Font, out var textSize);
                        _labelResult.SetPosition((GraphicInstance.Window.Width - (int)textSize.X) / 2, 350);
                        return text;
                    });
                    _labelResult.SetText("~Даному абоненту заборонено\nпоповнювати рахунок");
                }
            }

            // Every successful visit sets the shared Commons.CurentTime to 41. The Diia flow later
            // replaces it with the session lifetime plus 20, and then with 60.
            Commons.CurentTime = 41;

            return true;
        }

        /// <summary>
        /// Remove clears the per-visit inputs, but leaves _qrPanel and _pack as they are.
        /// </summary>
        internal override void Remove(InterfacePage nextPage)
        {
            _callback = null;
            PreviousPage = InterfacePage.Start;
            AnswerMessage = string.Empty;
        }

        /// <summary>
        /// While the QR panel is visible it alone receives clicks, so the buttons underneath cannot
        /// be pressed.
        /// </summary>
        internal override void Update(GameTime gameTime)
        {
            if (_qrPanel is not null && _qrPanel.Visibled)
                _qrPanel.ClickInControl();
            else
                for (int i = 0; i < _controls.Count; i++)
                {
                    _controls[i].ClickInControl();
                }
        }

        /// <summary>
        /// The panel is drawn after the controls, so it covers them.
        /// </summary>
        internal override void Draw(GameTime gameTime)
        {
            for (int i = 0; i < _controls.Count; i++)
            {
                _controls[i].Draw(GraphicInstance.SpriteBatch);
            }
            _qrPanel?.Draw(GraphicInstance.SpriteBatch);
        }

        /// <summary>
        /// Buttons are told apart by their Name. Home passes true to the callback and Backward
        /// passes false, so the caller can distinguish them.
        /// </summary>
        private void ButtonClick(Control control)
        {
            switch (control.Name)
            {
                case "Home":
                    if (_callback is not null)
                        _callback(true);
                    else
                    {
                        // Disabling Home blocks a second navigation until the next Initialize
                        // enables it again.
                        _buttonToHome.Enabled = false;
                        // An open basket that still holds nominals goes to the residue menu;
                        // otherwise the customer returns to the start page.
                        if (PaymentLogicBasket.IsOpenedBasket && PaymentLogicBasket.GetBasket().Nominals.Count > 0)
                            InterfaceSettings.SetCurentPage(ScreenManager.ResidueMenu);
                        else
                            InterfaceSettings.SetCurentPage(InterfacePage.Start);
                    }
                    break;

                case "Backward":
                    _buttonToChangeRequisite.Enabled = false;
                    if (_callback is not null)
                        _callback(false);
                    else if (PaymentProvider.Item.Types.Contains((short)ItemType.Handmade))
                        InterfaceSettings.SetCurentPage(InterfacePage.Start);
                    else if (PaymentProvider.Item.Types.Contains((short)ItemType.OrderByDocument))
                        InterfaceSettings.SetCurentPage(InterfacePage.OrderByDocument);
                    else if (PaymentProvider.Item.Types.Contains((short)ItemType.Coupons))
                        InterfaceSettings.SetCurentPage(InterfacePage.Coupons);
                    else
                    {
                        // Coming back to EnterData clears FundsType when the basket is empty. If
                        // Skip has one entry per input field (say 3 and 3), ToPreviousPayment
                        // handles the return and the break skips SetCurentPage.
                        if (PreviousPage == InterfacePage.EnterData)
                        {
                            if (!string.IsNullOrEmpty(Commons.FundsType) && Basket.Instance.CountPaymentsInBasket == 0)
                                Commons.FundsType = null;
                            if (EnterData.Instance.SkipAndVariantsAccount != null)
                                if (EnterData.Instance.SkipAndVariantsAccount.Skip != null && EnterData.Instance.SkipAndVariantsAccount.Skip.Length == PaymentProvider.Item.InputFields.Count())
                                {
                                    EnterData.Instance.ToPreviousPayment();
                                    break;
                                }
                        }
                        InterfaceSettings.SetCurentPage(PreviousPage);
                    }
                    break;

                case "TryAgain":
                    // TryAgain sends the check again with argument 0; this screen does not
                    // navigate by itself here.
                    new CheckContract().SendData(0);
                    break;

                // The try has only a finally, so conversion or link errors propagate to the
                // caller, while the preloader is still closed.
                case "Diia":
                    try
                    {
                        DiiaLink diiaLink;
                        // Without a package the single cheque of the current payment is converted
                        // to uint; a non-numeric cheque string makes Convert throw.
                        if (_pack is null)
                            diiaLink = Commons.GetDiiaLink(new[] { Convert.ToUInt32(PaymentProvider.CurrentPayment.Cheque) });
                        else
                        {
                            List<uint> list = new();
                            for (ushort i = 0; i < _pack.Items.Length; i++)
                            {
                                list.Add(Convert.ToUInt32(_pack.Items[i].ChequeId));
                            }
                            diiaLink = Commons.GetDiiaLink(list.ToArray());
                        }

                        DiiaStatus diiaStatus = null;
                        // Nothing is shown unless the link succeeded and carries a deeplink. In
                        // every other case only the finally block runs.
                        if (diiaLink is not null)
                            if (diiaLink.Result == PaymentStatus.OperationIsSuccess && !string.IsNullOrEmpty(diiaLink.Deeplink))
                            {
                                // For example, a lifetime of 180 gives CurentTime 200. SessionTime
                                // copies it only when it is already positive.
                                Commons.CurentTime = diiaLink.SessionLifetime + 20;
                                if (Commons.SessionTime > 0)
                                    Commons.SessionTime = Commons.CurentTime;
                                Thread thread = null;
                                // A new panel replaces any earlier one, whose OnClosed handler
                                // stays attached only to that old object.
                                _qrPanel = SharedElements.CreateQrCodePanel(diiaLink.Description);
                                _qrPanel.OnClosed += () =>
                                {
                                    // Closing the panel ends the polling in its wait (Thread.Abort
                                    // throws on .NET); the poll clears thread when it ends, so a
                                    // pool thread that has moved on is not interrupted.
                                    if (thread is not null && thread.IsAlive)
                                        thread.Interrupt();
                                    // Closing the panel sets a positive SessionTime to 45.
                                    if (Commons.SessionTime > 0)
                                        Commons.SessionTime = 45;
                                };
                                // The lifetime is in seconds and the panel takes milliseconds, so
                                // 180 becomes 180000.
                                _qrPanel.Show(diiaLink.Deeplink, diiaLink.SessionLifetime * 1000);
                                Preloader.Instance.Close(true);

                                // The name is read on the calling thread before Task.Run, so the
                                // pool thread's name is the caller's name with a suffix.
                                string threadName = Thread.CurrentThread.Name;
                                Task.Run(() =>
                                {
                                    thread = Thread.CurrentThread;
                                    thread.Name = threadName + "/t_116";
                                    // The poll runs on a pool thread; capturing it lets OnClosed
                                    // interrupt the wait when the customer closes the QR panel, so no
                                    // stale approval navigates away afterwards.
                                    try
                                    {
                                        // The status request starts only after 10 seconds. An
                                        // interrupt during this sleep raises
                                        // ThreadInterruptedException, which the general catch logs
                                        // as a warning.
                                        Thread.Sleep(10000);

                                        diiaStatus = new DiyaActions().GetStatusDocumentsTransfer(diiaLink.SessionLifetime, diiaLink.DiiaId);

                                        // Closing the panel from the poll runs its OnClosed
                                        // handler, which also resets a positive SessionTime to 45.
                                        Commons.CurentTime = 60;
                                        _qrPanel.Close();

                                        // The status is passed to DiiaStatusResultWorker before
                                        // the approval check, so it also sees results that are not
                                        // approvals.
                                        Commons.DiiaStatusResultWorker(diiaStatus);
                                        if (diiaStatus.Result == PaymentStatus.StatusApproved)
                                        {
                                            // With no package, an open basket with no nominals
                                            // goes to BasketData. Otherwise the current payment is
                                            // refreshed and given the limits from Diia.
                                            if (_pack is null)
                                            {
                                                if (PaymentLogicBasket.IsOpenedBasket && PaymentLogicBasket.GetBasket().Nominals.Count == 0)
                                                    InterfaceSettings.SetCurentPage(InterfacePage.BasketData, PaymentLogicBasket.LastPayment);
                                                else
                                                {
                                                    PaymentProvider.CurrentPayment = PaymentProvider.PaymentLogic.GetCurrentPayment();
                                                    if (PaymentProvider.CurrentPayment.DisplayData == null)
                                                        PaymentProvider.CurrentPayment.DisplayData = new();
                                                    // SingleOrDefault throws if two returned cheques
                                                    // match the current cheque. That exception ends up
                                                    // in the general catch.
                                                    var item = diiaStatus.Cheques.SingleOrDefault(x => x.ChequeId.ToString() == PaymentProvider.CurrentPayment.Cheque);
                                                    if (item is not null)
                                                    {
                                                        // Each limit is overwritten or added. Any comma in
                                                        // the formatted amount becomes a dot, so "12,50" is
                                                        // stored as "12.50".
                                                        if (PaymentProvider.CurrentPayment.DisplayData.ContainsKey(nameof(item.MaxPayAmount)))
                                                            PaymentProvider.CurrentPayment.DisplayData[nameof(item.MaxPayAmount)] = item.MaxPayAmount.ToCurrencyString().Replace(',', '.');
                                                        else PaymentProvider.CurrentPayment.DisplayData.Add(nameof(item.MaxPayAmount), item.MaxPayAmount.ToCurrencyString().Replace(',', '.'));
                                                        if (PaymentProvider.CurrentPayment.DisplayData.ContainsKey(nameof(item.MinPayAmount)))
                                                            PaymentProvider.CurrentPayment.DisplayData[nameof(item.MinPayAmount)] = item.MinPayAmount.ToCurrencyString().Replace(',', '.');
                                                        else PaymentProvider.CurrentPayment.DisplayData.Add(nameof(item.MinPayAmount), item.MinPayAmount.ToCurrencyString().Replace(',', '.'));
                                                        if (PaymentProvider.CurrentPayment.DisplayData.ContainsKey("DayMaxPayAmount"))
                                                            PaymentProvider.CurrentPayment.DisplayData["DayMaxPayAmount"] = item.DayMaxPayAmount.ToCurrencyString().Replace(',', '.');
                                                        else PaymentProvider.CurrentPayment.DisplayData.Add("DayMaxPayAmount", item.DayMaxPayAmount.ToCurrencyString().Replace(',', '.'));
                                                    }
                                                    else
                                                        Logs.AppError.Warning("Не обнаружен PaymentProperty в статусе Дія");

                                                    new CheckContract().AlowedToPayOrdinaryPayment();
                                                }
                                            }
                                            else
                                            {
                                                // Each returned cheque is matched to a package item
                                                // by its ChequeId string; unmatched cheques are
                                                // skipped. Only the minimum and maximum are written
                                                // here, with no daily maximum.
                                                for (ushort i = 0; i < diiaStatus.Cheques.Length; i++)
                                                {
                                                    var current = _pack.Items.SingleOrDefault(x => x.ChequeId == diiaStatus.Cheques[i].ChequeId.ToString());
                                                    if (current is not null)
                                                    {
                                                        if (current.Display == null)
                                                            current.Display = new();
                                                        if (current.Display.ContainsKey("MaxPayAmount"))
                                                            current.Display["MaxPayAmount"] = diiaStatus.Cheques[i].MaxPayAmount.ToCurrencyString().Replace(',', '.');
                                                        else current.Display.Add("MaxPayAmount", diiaStatus.Cheques[i].MaxPayAmount.ToCurrencyString().Replace(',', '.'));
                                                        if (current.Display.ContainsKey("MinPayAmount"))
                                                            current.Display["MinPayAmount"] = diiaStatus.Cheques[i].MinPayAmount.ToCurrencyString().Replace(',', '.');
                                                        else current.Display.Add("MinPayAmount", diiaStatus.Cheques[i].MinPayAmount.ToCurrencyString().Replace(',', '.'));
                                                    }
                                                }

                                                // The account is the mediator's substitution when
                                                // one exists, and otherwise the current payment's
                                                // additional idents.
                                                var accountSubtitution = Terminal.Mediator.Common.Instance.CreateSubtitution(PaymentProvider.CurrentPayment.ItemId, PaymentProvider.CurrentPayment.AdditionalIdents.ToArray());
                                                _pack.Account = accountSubtitution ?? PaymentProvider.CurrentPayment.AdditionalIdents.ToArray();

                                                new CheckContract().AlowedToPayPackage6(_pack);
                                            }
                                        }
                                    }
                                    catch (ThreadAbortException)
                                    {
                                    }
                                    catch (Exception ex)
                                    {
                                        Logs.AppError.Warning(ex.ToString());
                                    }
                                    // The field is cleared when the poll ends, so a later OnClosed
                                    // does not interrupt a pool thread that has moved on to other
                                    // work.
                                    thread = null;
                                });
                            }
                    }
                    finally
                    {
                        // The preloader is closed here even after an exception, and whether or not
                        // a QR panel was shown.
                        Preloader.Instance.Close(true);
                    }
                    break;
            }
        }
    }
}
