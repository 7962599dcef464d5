/*
 * Runs a modal payer-authorization step. The payer enters or confirms a phone number, the terminal
 * requests a confirmation call through BillingProtocol, and the payer types a four-digit code to
 * finish. Show blocks its caller on an AutoResetEvent until one of four things releases it: a
 * valid code, a confirmed cancel, exhausted attempts, or Close. It then returns whether
 * authorization succeeded. NumPad presses edit the display through a '*' mask, and the Next,
 * Call-again and Cancel buttons share one click handler that dispatches to Next, CallAgain or a
 * mode change. Switches between phone entry and code entry are queued in _modeChanger and run from
 * Draw on the next frame.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Terminal.Entities;
using Terminal.Logic.Payments;
using Terminal.Providers;
using Terminal.Providers.Storage;
using Terminal.Service.Loging;
using Terminal.Providers.Network;
using Terminal.Service.Settings;
using XNA.Controls;
using XNA.Themes;
using Panel = XNA.Controls.Panel;
using PaymentStatus = Terminal.Entities.PaymentStatus;

namespace Terminal.Payment.UI.Panels
{

    /// <summary>
    /// Single shared panel, exposed through Instance and built once by the static constructor; Show
    /// may be called repeatedly and resets its per-session state each time.
    /// </summary>
    public sealed class PayerAuthorization : Control
    {
        /// <summary>
        /// True while the payer is typing the confirmation code, false while entering the phone
        /// number; Next, the Cancel button, CallAgain and Draw all branch on it.
        /// </summary>
        private bool _isPasswordMode;
        private bool _isAuthorized;
        /// <summary>
        /// When set, the code is submitted as soon as its last digit is typed and the Next button
        /// is hidden in code mode.
        /// </summary>
        private bool _autoNext;
        /// <summary>
        /// True when Show received a non-empty first phone number, so PhoneMode offers it with the
        /// yes/no question instead of asking the payer to type one.
        /// </summary>
        private bool _existPhoneNumberForPropose = false;
        /// <summary>
        /// Digits only, as "38" followed by ten digits, e.g. 380501234567; compared in Next to
        /// decide whether the attempt counter restarts.
        /// </summary>
        private string _phoneNumber;
        /// <summary>
        /// Template for the display in which each '*' is a slot still to be filled; the phone mask
        /// and the code mask "**-**" are swapped by PhoneMode and PasswordMode.
        /// </summary>
        private string _mask;
        private string[] _chequesIds;
        /// <summary>
        /// Counts wrong or expired codes for the current number; the fifth failure ends the
        /// session.
        /// </summary>
        private byte _tries;

        /// <summary>
        /// Сообщает, что изменились ограничения по платежам
        /// </summary>
        internal event Action<ChequeIdsLimit[]> OnLimitsChanged;

        /// <summary>
        /// Limits returned by the last successful code request, applied in Next only after a code
        /// is accepted.
        /// </summary>
        private ChequeIdsLimit[] _chequeIdsLimits;

        /// <summary>
        /// Подтвержденные коды.
        /// key - код подтверждения, value - время окончания его действия
        /// </summary>
        private readonly Dictionary<string, DateTime> _confirmCodes;

        /// <summary>
        /// Pending mode switch set from click handlers and executed once by Draw, so PhoneMode or
        /// PasswordMode runs on the drawing pass rather than inside the handler.
        /// </summary>
        private Action _modeChanger;
        /// <summary>
        /// Released to end a Show call; Show resets it before waiting because Close sets it and
        /// would otherwise leave it signaled for the next session.
        /// </summary>
        private readonly AutoResetEvent _autoResetEvent;

        private readonly Label _labelInfo;
        private readonly Image _image;
        private readonly Panel _textPanel;
        private readonly Panel _questionPanel;
        private readonly ButtonZoomable _buttonNext;
        private readonly ButtonZoomable _buttonCallAgain;
        private readonly ButtonZoomable _buttonHome;
        private readonly Display _display;

        /// <summary>
        /// Assigned only in the static constructor, so every caller shares this one panel and its
        /// state.
        /// </summary>
        internal static PayerAuthorization Instance { get; }

        /// <summary>
        /// Optional callback passed to Show, invoked alongside OnLimitsChanged when a basket
        /// payment is authorized with limits.
        /// </summary>
        private Action<ChequeIdsLimit[]> _actionForChangedLimits;



        static PayerAuthorization()
        {
            Instance = new PayerAuthorization();
        }

        private PayerAuthorization()
        {
            // Starts hidden; Show makes it visible and Close hides it again.
            Visibled = false;
            _autoResetEvent = new AutoResetEvent(false);
            _confirmCodes = new Dictionary<string, DateTime>(3);

            Rect = new Rectangle(140, 112, 1000, 810);


            //--- ПАНЕЛЬ С ИНФОРМАЦИЕЙ -------------------
            _textPanel = new Panel(30, 260, Rect.Width - 420 - 60, 300)
            {
                WithShadow = true
            };

            // Title inside the information panel, placed at fixed padding; _labelInfo below it is
            // positioned by FormatInfoText.
            var infoLabel = new Label(30, 30, Theme.Instance.GetLabelColor(LabelPurpose.LabelColorAuthLabelTitle), Fonts.OpenSansBold20);
            infoLabel.SetText("~   ПІДТВЕРДЖЕННЯ ПЛАТІЖНОЇ\n                      ОПЕРАЦІЇ");

            _labelInfo = new Label(0, 0, Color.Black, Fonts.OpenSansSemiBold18);
            // FormatInfoText reflows and recenters the text on every SetText, so mode changes can
            // replace the text without repositioning it by hand.
            _labelInfo.SetSpecialFormatter(FormatInfoText);
            _textPanel.Controls.Add(infoLabel);
            _textPanel.Controls.Add(_labelInfo);
            //--------------------------------------------

            //--- НОМЕР ТЕЛЕФОНА---------------------------
            _display = new Display(Rect.Width - 420, 30, 390, 100, 255, LoaderTextureFont.RoundedRect313Radius10)
            {
                Font = Fonts.OpenSansBold33
            };
            //----------------------------------------------

            //--- НУМЕРНАЯ ЦЕПОЧКА----------------------------

            var numPad = new NumPad(Rect.Width - 420, 205, 390, 360);
            // Every key from the pad, including reset and del, goes through OnClickNumpad.
            numPad.OnClick += OnClickNumpad;
            //------------------------------------------------

            //--- КНОПКА "ДАЛЕЕ"------------------------------
            _buttonNext = new ButtonZoomable(Rect.Width - 30 - 244, Rect.Height - 90 - 30, 244, 90)
            {
                Align = Align.UseSetCoordinate,
                UsualTextColor = Color.White,
                Font = Fonts.OpenSansBold22
            };
            // Next, Cancel and Call-again all use this one handler, which tells them apart by
            // reference.
            _buttonNext.OnClickAsync += ButtonNextOnOnClickAsync;


            // Button texts carry a leading '~', as do all UI strings here; it is passed to SetText
            // unchanged.
            _buttonNext.SetText("~ДАЛІ");
            _buttonNext.Name = "Далі";
            _buttonNext.Unit = "PayerAuth";
            //-------------------------------------------------



            //--- КНОПКА "ОТМЕНА" или НАЗАД -------------------
            _buttonHome = new ButtonZoomable(30, Rect.Height - 90 - 30, 244, 90)
            {
                Align = Align.UseSetCoordinate,
                UsualTextColor = Color.White,
                Font = Fonts.OpenSansBold22
            };
            // Same shared handler; in code mode this button reads as "change number" and returns
            // to phone entry.
            _buttonHome.OnClickAsync += ButtonNextOnOnClickAsync;



            _buttonHome.SetText("~СКАСУВАТИ");
            _buttonHome.Name = "Скасувати";
            _buttonHome.Unit = "PayerAuth";
            //-------------------------------------------------


            //--- КНОПКА "ПОВТОРНЫЙ ЗВОНОК" -------------------
            _buttonCallAgain = new ButtonZoomable((Rect.Width - 304) / 2, Rect.Height - 90 - 30, 304, 90)
            {
                Align = Align.UseSetCoordinate,
                UsualTextColor = Color.White,
                Font = Fonts.OpenSansBold18
            };
            // Hidden until ShowCallAgainButton reveals it after its delay, so a new call cannot be
            // requested immediately.
            _buttonCallAgain.OnClickAsync += ButtonNextOnOnClickAsync;
            _buttonCallAgain.SetText("~ПОВТОРНИЙ ДЗВІНОК");
            _buttonCallAgain.Name = "Повтор. дзвінок";
            _buttonCallAgain.Unit = "PayerAuth";
            //-------------------------------------------------

            //--- КАРТИНКА-------------------------------------

            _image = new Image(170, 142, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("AuthorizationGov"));
            //----------------------------------------------

            //--- ПАНЕЛЬ С ВОПРОСОМ ---------------------------

            _questionPanel = new Panel(30, 30, Rect.Width - 420 - 60, 200)
            {
                Color = Theme.Instance.BgColorAuthPanelForPhoneAsking
            };

            // Small marker placed at the question panel's top-right edge, rotated 90 and tinted
            // with the panel colour so it appears to belong to the panel.
            var triangle = new Image(_questionPanel.Rect.Right - 41, _questionPanel.Rect.Y + 13, 40, 19, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("Label"))
            {
                Angle = 90,
                Color = _questionPanel.Color
            };
            var label1 = new Label(20, 20, Theme.Instance.GetLabelColor(LabelPurpose.LabelColorDefault), Fonts.OpenSansBold22);
            // Keeps the question text inside the panel: text wider than the panel minus 40 px of
            // padding is wrapped and centered both ways inside the panel, while shorter text sits
            // at the top-left with 20 px padding.
            label1.SetSpecialFormatter(s =>
                {
                    if (label1.Font.MeasureString(s).X > _questionPanel.Rect.Width - 40)
                    {
                        s = ControlHelper.TextBlockLeftAlign(s, _questionPanel.Rect.Width - 40, label1.Font);
                        s = ControlHelper.TextBlockLeftAlign(s, _questionPanel.Rect.Width - 40, label1.Font);
                        s = ControlHelper.TextCentering(s, label1.Font, out var v);
                        label1.SetPosition(_questionPanel.Rect.X + (_questionPanel.Rect.Width - (int)v.X) / 2,
                            _questionPanel.Rect.Y + (_questionPanel.Rect.Height - (int)v.Y) / 2);
                    }
                    else
                    {
                        label1.SetPosition(_questionPanel.Rect.X + 20, _questionPanel.Rect.Y + 20);
                    }

                    return s;
                });
            // PhoneMode looks this label up by the name "main" among the question panel's
            // children.
            label1.Name = "main";
            label1.SetText("~Це Ваш номер телефону?");

            // Rounded box that holds the proposed phone number; Show writes into its first child
            // label.
            var phoneBg = new Panel(20, 92, 242, 85, PanelType.Rounded, ButtonZoomableRadius.Radius10)
            {
                Color = Theme.Instance.BgColorPanelPhoneNumber
            };

            var labelPhoneNumber = new Label(20, 20, Theme.Instance.GetLabelColor(LabelPurpose.LabelColorAuthPhone), Fonts.OpenSansBold24);

            phoneBg.Controls.Add(labelPhoneNumber);

            var buttonNo = new ButtonZoomable(phoneBg.Rect.Right + 20, phoneBg.Rect.Y, 99, phoneBg.Rect.Height, ButtonZoomableRadius.Radius10)
            {
                Unit = "PayerAuth",
                Name = "Ні",
                Align = Align.UseSetCoordinate,
                Font = Fonts.OpenSansBold22
            };

            buttonNo.SetText("~НІ");
            buttonNo.TextOnTopAll = true;
            // Background and pressed colours are set to the same value so the button does not
            // change colour when pressed.
            buttonNo.PressedBackColor = buttonNo.UsualBackColor = Theme.Instance
                .GetUsualButtonBg(ButtonPurpose.ButtonGreenOpenSansBold22);
            buttonNo.PressedTextColor = buttonNo.UsualTextColor = Color.Black;
            var buttonNoBg = new Panel(3, 3, buttonNo.Rect.Width - 6, buttonNo.Rect.Height - 6, PanelType.Rounded, ButtonZoomableRadius.Radius10);

            buttonNo.Controls.Add(buttonNoBg);

            // Answering no drops the proposed number and turns the question panel into a prompt to
            // type the number on the keypad.
            buttonNo.OnClickAsync += control =>
                {
                    _existPhoneNumberForPropose = false;
                    SwitchToTypeNumber(label1);
                };

            var buttonYes = new ButtonZoomable(buttonNo.Rect.Right + 20, phoneBg.Rect.Y, 99, phoneBg.Rect.Height, ButtonZoomableRadius.Radius10)
            {
                Unit = "PayerAuth",
                Name = "Так",
                Align = Align.UseSetCoordinate,
                Font = Fonts.OpenSansBold22
            };
            buttonYes.SetText("~ТАК");
            buttonYes.PressedBackColor = buttonYes.UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.ButtonGreenOpenSansBold22);
            buttonYes.PressedTextColor = buttonYes.UsualTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.ButtonGreenOpenSansBold22);
            
            // Rebuilds the full number from the shown text, e.g. "050 123 45 67" becomes
            // "380501234567", fills the display through the mask, and submits at once, so Next
            // takes its phone-entry branch.
            buttonYes.OnClickAsync += control =>
                {
                    _phoneNumber = "38" + labelPhoneNumber.GetTextValue().Replace(" ", "");
                    _display.Text = Commons.CoverByMask(_phoneNumber, _mask);

                    Next();
                };


            // Small caption placed above the Yes button.
            var label2 = new Label(0, 0, Theme.Instance.GetLabelColor(LabelPurpose.LabelColorDefault), Fonts.OpenSans11);

            // Centers the caption horizontally over buttonYes and 30 px above it, recomputed from
            // the text width on each SetText.
            label2.SetSpecialFormatter(s =>
            {
                var length = (int)label2.Font.MeasureString(s).X;
                label2.SetPosition(buttonYes.Rect.X + (buttonYes.Rect.Width - length) / 2, buttonYes.Rect.Y - 30);
                return s;
            });


            // Child order matters: PhoneMode and SwitchToTypeNumber toggle visibility by iterating
            // these children, and Show finds phoneBg as the first Panel among them.
            _questionPanel.Controls.Add(triangle);
            _questionPanel.Controls.Add(label1);
            _questionPanel.Controls.Add(label2);
            _questionPanel.Controls.Add(phoneBg);
            _questionPanel.Controls.Add(buttonNo);
            _questionPanel.Controls.Add(buttonYes);
            //--------------------------------------------------------

            Controls.Add(_textPanel);
            // The display, pad and buttons belong to the panel itself, not to _questionPanel, so
            // hiding the question panel leaves them in place.
            Controls.Add(_display);
            Controls.Add(numPad);
            Controls.Add(_buttonHome);
            Controls.Add(_buttonCallAgain);
            Controls.Add(_buttonNext);
            Controls.Add(_questionPanel);
            _labelInfo.SetText("~ВВЕДІТЬ НОМЕР ТЕЛЕФОНУ, НА ЯКИЙ НАДІЙДЕ ДЗВІНОК\nзгідно з вимогами Постанови НБУ №90 від 30.06.2023");
            label2.SetText("~Заповнити:");
        }


        /// <summary>
        /// Blocks the calling thread until the session ends and returns true only if a valid code
        /// was accepted; phoneNumbers[0], if present, is expected to start with a two-character
        /// prefix followed by ten digits.
        /// </summary>
        internal bool Show(bool autoNext, string[] phoneNumbers, Action<ChequeIdsLimit[]> actionForChangedLimits = null)
        {
            // Drops any mode switch left pending from an earlier session so Draw does not replay
            // it.
            _modeChanger = null;
            Commons.CurentTime = 60;
            // Hides any loading overlay so it does not cover this panel.
            Preloader.Instance.Close(true);

            // Announces the start of payer authorization each time Show runs.
            ClientMQ.Instance.Send(
                EventCreator.TerminalNtz,
                EventType.PayerFirstInit,
                null);

            _actionForChangedLimits = actionForChangedLimits;

            // Stays false unless Next accepts a code, so cancel, timeout of attempts and Close all
            // yield false.
            _isAuthorized = false;

            _phoneNumber = "";
            // Clears the signal left by the previous Close before this session waits on it.
            _autoResetEvent.Reset();

            _autoNext = autoNext;

            _mask = "38(***)***-**-**";
            // When phoneNumbers is null or empty, no number is proposed.
            _existPhoneNumberForPropose = false;
            // Only the first number is offered; an empty first entry means nothing is proposed
            // even if more numbers follow.
            if (phoneNumbers != null && phoneNumbers.Any())
            {
                if (!string.IsNullOrEmpty(phoneNumbers[0]))
                {
                    // Drops the first two characters and groups the rest for display; inserting at
                    // 8, then 6, then 3 keeps earlier positions valid, e.g. "380501234567" becomes
                    // "0501234567" and then "050 123 45 67".
                    var text = phoneNumbers[0].Substring(2).Insert(8, " ").Insert(6, " ").Insert(3, " ");

                    ((_questionPanel.Controls.First(x => x is Panel) as Panel).Controls[0] as Label).SetText(text);
                    _existPhoneNumberForPropose = true;
                }
                else
                    _existPhoneNumberForPropose = false;
            }

            // Cheque ids are read once per session and sent with every code request.
            _chequesIds = Commons.GetCurrentChequeIds(true);



            // Called directly rather than through _modeChanger, so the panel is in phone-entry
            // state before it first becomes visible.
            PhoneMode();

            // Attempts restart per session.
            _tries = 0;
            Visibled = true;
            // Waits here until Next, the cancel confirmation, the attempt-limit message or Close
            // calls Set.
            _autoResetEvent.WaitOne();

            // When the interface is no longer on the payment page, sends a notification whose
            // event type is computed from the current page value.
            if (InterfaceSettings.CurentPage != InterfacePage.Payment)
                ClientMQ.Instance.Send(
                    EventCreator.TerminalNtz,
                    (EventType)((int)InterfaceSettings.CurentPage + 601),
                    null);


            // Hides the panel and clears the display; its Set only leaves the event signaled,
            // which the next Show resets.
            Close();

            return _isAuthorized;
        }

        /// <summary>
        /// Shared click handler for Next, Call-again and Cancel. Cancel in code mode returns to
        /// phone entry without asking, while in phone mode it asks for confirmation first.
        /// </summary>
        private void ButtonNextOnOnClickAsync(Control button)
        {
            if (button == _buttonNext)
                Next();
            else if (button == _buttonCallAgain)
                CallAgain();
            else if (button == _buttonHome)
            {
                // Deferred through _modeChanger so PhoneMode runs on the next Draw.
                if (_isPasswordMode)
                    _modeChanger = PhoneMode;
                else
                {
                    MessageBox.Show(
                        SharedElements.MessageBoxTitle,
                        "~Ви дійсно хочете скасувати авторизацію?",
                        MessageBoxButtons.OkCancel,
                        index =>
                        {
                            // Index 0 is the confirming button; releasing the event lets Show
                            // return false.
                            if (index == 0)
                                _autoResetEvent.Set();
                        },
                        15000);
                }
            }
        }

        /// <summary>
        /// In phone mode, requests a confirmation call for the typed number. In code mode, checks
        /// the typed code against codes received for this session and either completes
        /// authorization or counts a failed attempt.
        /// </summary>
        private void Next()
        {
            // Disabled up front so a second tap cannot resubmit while the request or check runs;
            // CallAgain or the key handling enables it again.
            _buttonNext.Enabled = false;

            if (!_isPasswordMode)
            {
                // Strips the mask punctuation, e.g. "38(050)123-45-67" becomes "380501234567".
                var newPhoneNumber = _display.Text.Replace("(", "");
                newPhoneNumber = newPhoneNumber.Replace(")", "");
                newPhoneNumber = newPhoneNumber.Replace("-", "");
                // A different number gets a fresh attempt count; resubmitting the same number
                // keeps it.
                if (_phoneNumber != newPhoneNumber)
                    _tries = 0;

                _phoneNumber = newPhoneNumber;
                // Moves to code entry only when a code was actually received; otherwise the
                // call-again button is hidden.
                if (CallAgain())
                    _modeChanger = PasswordMode;
                else
                    _buttonCallAgain.Visibled = false;
                
            }
            else
            {
                // The code display "12-34" becomes "1234" for lookup.
                var confirmCode = _display.Text.Replace("-", "");
                var expire = false;

                // Only codes from CallAgain in this phone-mode session are known, since PhoneMode
                // clears the dictionary.
                if (_confirmCodes.TryGetValue(confirmCode, out var dateExpire))
                {
                    // Accepts the code while the current time is at or before its stored expiry; a
                    // known but late code falls through as expired.
                    if ((DateTime.Now - dateExpire).TotalSeconds <= 0)
                    {
                        //Сохранение данных платежа
                        Terminal.Providers.Processing.Galmevo.BillingProtocol.AuthorizationTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        // With an open basket the phone number and code are saved on the basket
                        // and the limits are passed on to subscribers; otherwise they go on the
                        // current single payment, and limits are applied to its display data here.
                        if (PaymentLogicBasket.IsOpenedBasket)
                        {
                            PaymentLogicBasket.GetBasket().PayerIdent = _phoneNumber;
                            PaymentLogicBasket.GetBasket().ConfirmCode = confirmCode;
                            TotalStorage.Instance.PaymentsGroupData.Store(PaymentLogicBasket.GetBasket());

                            // Both the event and the callback receive the full limit array, and
                            // only when it is non-empty.
                            if (_chequeIdsLimits != null && _chequeIdsLimits.Any())
                            {
                                OnLimitsChanged?.Invoke(_chequeIdsLimits);
                                _actionForChangedLimits?.Invoke(_chequeIdsLimits);
                            }
                        }
                        else
                        {
                            PaymentProvider.CurrentPayment.PayerIdent = _phoneNumber;
                            PaymentProvider.CurrentPayment.ConfirmCode = confirmCode;

                            if (_chequeIdsLimits != null)
                            {
                                // Uses only the limit whose cheque id matches the current
                                // payment's cheque; no match leaves the payment data unchanged.
                                var limitForCurrentCheque = _chequeIdsLimits.FirstOrDefault(x => x.ChequeId == PaymentProvider.CurrentPayment.Cheque);

                                if (limitForCurrentCheque?.Display != null && limitForCurrentCheque.Display.Any())
                                {
                                    // Each limit value overwrites or adds its key, so repeated
                                    // authorizations do not fail on keys already present.
                                    if (limitForCurrentCheque.Display.ContainsKey("MaxPayAmount"))
                                    {
                                        if (PaymentProvider.CurrentPayment.DisplayData.ContainsKey("MaxPayAmount"))
                                            PaymentProvider.CurrentPayment.DisplayData["MaxPayAmount"] = limitForCurrentCheque.Display["MaxPayAmount"];
                                        else
                                            PaymentProvider.CurrentPayment.DisplayData.Add("MaxPayAmount", limitForCurrentCheque.Display["MaxPayAmount"]);

                                        // Clamps the amount only when the payment carries
                                        // pay_amount and lacks IsModifyPayAmount, and only if both
                                        // values parse in the configured culture, e.g. pay_amount
                                        // "1500" with MaxPayAmount "1000" becomes "1000"; an
                                        // unparsable value leaves the amount unchanged.
                                        if (PaymentProvider.CurrentPayment.DisplayData.ContainsKey("pay_amount") && 
                                            !PaymentProvider.CurrentPayment.DisplayData.ContainsKey("IsModifyPayAmount"))
                                        {
                                            if (decimal.TryParse(PaymentProvider.CurrentPayment.DisplayData["pay_amount"], System.Globalization.NumberStyles.Float, ApplicationConfig.Instance.Culture, out var paymentSumm) &&
                                                decimal.TryParse(limitForCurrentCheque.Display["MaxPayAmount"], System.Globalization.NumberStyles.Float, ApplicationConfig.Instance.Culture, out var maxPayAmount) &&
                                                paymentSumm > maxPayAmount)
                                            {
                                                PaymentProvider.CurrentPayment.DisplayData["pay_amount"] = limitForCurrentCheque.Display["MaxPayAmount"];
                                            }
                                        }
                                    }

                                    if (limitForCurrentCheque.Display.ContainsKey("DayMaxPayAmount"))
                                    {
                                        if (PaymentProvider.CurrentPayment.DisplayData.ContainsKey("DayMaxPayAmount"))
                                            PaymentProvider.CurrentPayment.DisplayData["DayMaxPayAmount"] = limitForCurrentCheque.Display["DayMaxPayAmount"];
                                        else
                                            PaymentProvider.CurrentPayment.DisplayData.Add("DayMaxPayAmount", limitForCurrentCheque.Display["DayMaxPayAmount"]);
                                    }

                                    // The limit's "Text" entry is stored under the lowercase key
                                    // "text" in the payment data.
                                    if (limitForCurrentCheque.Display.ContainsKey("Text"))
                                    {
                                        if (PaymentProvider.CurrentPayment.DisplayData.ContainsKey("text"))
                                            PaymentProvider.CurrentPayment.DisplayData["text"] = limitForCurrentCheque.Display["Text"];
                                        else
                                            PaymentProvider.CurrentPayment.DisplayData.Add("text", limitForCurrentCheque.Display["Text"]);
                                    }
                                }
                            }

                            TotalStorage.Instance.PaymentsData.Store(PaymentProvider.CurrentPayment);
                        }

                        // Set before releasing the event so Show reads true when it wakes.
                        _isAuthorized = true;
                        _autoResetEvent.Set();
                        return;
                    }

                    // The code was known but had expired; it still counts as a failed attempt and
                    // gets its own message.
                    expire = true;
                }

                // Attempt count after this failure: the fifth failure (value 5) ends the session,
                // earlier ones show the remaining count 5 - _tries, e.g. 4 after the first failure
                // and 1 after the fourth.
                if (++_tries > 4)
                {
                    // The modal message runs on a background thread, which releases Show only
                    // after the message closes, so the payer sees why the session ended.
                    new Thread(() =>
                    {
                        try
                        {
                            MessageBox.ShowModal(
                                SharedElements.MessageBoxTitle,
                                "~Ліміт спроб введеня паролю вичерпано!",
                                MessageBoxButtons.OkOnly,
                                null,
                                6000);

                            _autoResetEvent.Set();
                        }
                        catch (Exception ex)
                        {
                            Logs.AppError.Warning(ex.ToString());
                        }
                    }) { IsBackground = true, Name = Thread.CurrentThread.Name + "/t_202" }.Start();
                }
                else
                {
                    if (expire)
                        MessageBox.Show(
                            SharedElements.MessageBoxTitle,
                            "~Строк дії коду закінчився.\nЗробіть запит нового дзвінка.\nЗалишилось спроб: {0}",
                            MessageBoxButtons.OkOnly,
                            null,
                            10000,
                            5 - _tries);
                    else
                        MessageBox.Show(
                            SharedElements.MessageBoxTitle,
                            "~Введений пароль не вірний.\nПеревірте коректність введеного паролю.\nЗалишилось спроб: {0}",
                            MessageBoxButtons.OkOnly,
                            null,
                            10000,
                            5 - _tries);

                    // Resets the code display to the empty mask for the next attempt.
                    _display.Text = _mask;
                    _buttonNext.Enabled = false;
                }
            }
        }

        /// <summary>
        /// Applies one key press to the display, then CheckNumber recomputes whether Next is
        /// enabled from the result.
        /// </summary>
        private void OnClickNumpad(string unit, string symbol)
        {
            switch (symbol)
            {
                case "reset":
                    // Restores the empty mask, or clears the text when there is no mask.
                    _display.Text = string.IsNullOrEmpty(_mask) ? "" : _mask.Replace('?', '*');
                    break;
                case "del":
                    try
                    {
                        if (string.IsNullOrEmpty(_mask))
                        {
                            if (_display.Text.Length > 0)
                                _display.Text = _display.Text.Substring(0, _display.Text.Length - 1);
                        }
                        else
                        {
                            // Nothing to delete when the display is still the bare mask.
                            if (_display.Text == _mask) return;

                            if (_display.Text.Length > 0)
                            {
                                // Deletion clears the last filled slot: the first '*' in the
                                // display marks where filling stopped, and the loop walks back to
                                // the previous '*' position in the mask. With mask "**-**",
                                // "12-3*" becomes "12-**" and a full "12-34" becomes "12-3*"; the
                                // fixed "38" prefix of the phone mask has no '*', so it is never
                                // erased.
                                var firstIndex = _display.Text.IndexOf("*", StringComparison.Ordinal);
                                if (firstIndex == -1)
                                    firstIndex = _mask.Length;

                                for (int i = firstIndex - 1; i >= 0; i--)
                                {
                                    if (_mask[i] == '*')
                                    {
                                        var text = _display.Text.Remove(i, 1);
                                        _display.Text = text.Insert(i, "*");
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                        // Any failure while editing leaves the display as the empty mask rather
                        // than a half-edited string.
                        _display.Text = string.IsNullOrEmpty(_mask) ? "" : _mask.Replace('?', '*');
                    }
                    break;
                case " ":
                    // Spaces are ignored while a mask is active and are never added as the first
                    // character.
                    if (!string.IsNullOrEmpty(_mask))
                        break;
                    if (_display.Text.Length > 0)
                        _display.Text += symbol;
                    break;
                default:
                    if (string.IsNullOrEmpty(_mask))
                        _display.Text += symbol;
                    else
                        AddSymbol(symbol);
                    break;
            }

            CheckNumber();
        }


        /// <summary>
        /// Resets the panel to phone entry: clears known codes, restores the phone mask and Cancel
        /// text, and shows either the yes/no proposal or the typing prompt.
        /// </summary>
        private void PhoneMode()
        {
            #region log
            Logs.Debug.Debug($"Переход на панель Авторизація платника за номером телефону. Введення номера телефону{Environment.NewLine}" +
                $"{Environment.StackTrace}");
            #endregion

            _isPasswordMode = false;
            _questionPanel.Visibled = true;
            // Codes from an earlier number must not validate after the number changes.
            _confirmCodes.Clear();
            _buttonNext.Visibled = true;
            _buttonCallAgain.Visibled = false;
            _buttonHome.SetText("~СКАСУВАТИ");
            _mask = "38(***)***-**-**";

            // A number entered earlier in this session is shown again, so returning from code mode
            // keeps it.
            _display.Text = string.IsNullOrEmpty(_phoneNumber) ? _mask : Commons.CoverByMask(_phoneNumber, _mask);

            // Next is usable immediately only when the shown number has no empty slots.
            _buttonNext.Enabled = !_display.Text.Contains("*");
            var label = _questionPanel.Controls.First(x => x is Label && x.Name == "main") as Label;
            // Makes every question-panel child visible again, since SwitchToTypeNumber may have
            // hidden them.
            if (_existPhoneNumberForPropose)
            {
                for (byte i = 0; i < _questionPanel.Controls.Count; i++)
                    _questionPanel.Controls[i].Visibled = true;

                label.SetText("~Це Ваш номер телефону?");
            }
            else
                SwitchToTypeNumber(label);
        }

        /// <summary>
        /// Switches to code entry with the mask "**-**" and a new prompt, and starts the delay
        /// before Call-again may be shown.
        /// </summary>
        private void PasswordMode()
        {
            #region log
            Logs.Debug.Debug($"Переход на панель Авторизація платника за номером телефону. Введення коду{Environment.NewLine}" +
                $"{Environment.StackTrace}");
            #endregion

            _isPasswordMode = true;
            _questionPanel.Visibled = false;
            _labelInfo.SetText("~Введіть останні 4 цифри номеру телефону, що телефонує");
            _buttonNext.Enabled = false;
            // With auto-submit, AddSymbol calls Next on the last digit, so the button is hidden.
            _buttonNext.Visibled = !_autoNext;
            _buttonHome.SetText("~ЗМІНИТИ\n НОМЕР");
            _mask = "**-**";
            _display.Text = _mask;

            ShowCallAgainButton();
        }

        /// <summary>
        /// Hides all question-panel children except the given label, which becomes a prompt to type
        /// the number, and shortens the info text.
        /// </summary>
        private void SwitchToTypeNumber(Label label)
        {
            for (byte i = 0; i < _questionPanel.Controls.Count; i++)
                _questionPanel.Controls[i].Visibled = false;

            label.Visibled = true;
            label.SetText("~Введіть Ваш номер телефону, скориставшись клавіатурою праворуч");
            _labelInfo.SetText("~згідно з вимогами Постанови НБУ №90 від 30.06.2023");
        }

        /// <summary>
        /// Ends the session from outside: releases a waiting Show and hides the panel; Show also
        /// calls it on every exit path.
        /// </summary>
        internal void Close()
        {
            _buttonNext.Enabled = false;
            _display.Text = "";
            _autoResetEvent.Set();
            Visibled = false;
        }

        /// <summary>
        /// Background timer that reveals the Call-again button after about 14 one-second steps, and
        /// stops early if the panel is hidden or code mode ends before then.
        /// </summary>
        private void ShowCallAgainButton()
        {
            new Thread(() =>
            {
                try
                {
                    for (byte i = 0; i < 14; i++)
                    {
                        Thread.Sleep(1000);

                        if (!Visibled || !_isPasswordMode)
                            return;
                    }

                    _buttonCallAgain.Visibled = true;
                }
                catch (Exception ex)
                {
                    Logs.AppError.Warning(ex.ToString());
                }
            })
            { IsBackground = true }.Start();
        }

        /// <summary>
        /// Requests a confirmation call for _phoneNumber and records the returned code with its
        /// expiry. Returns true only when the server answered Ok with a non-empty code.
        /// </summary>
        private bool CallAgain()
        {
            var result = false;
            // Hidden while the request runs; ShowCallAgainButton brings it back after its delay.
            _buttonCallAgain.Visibled = false;
            var bp = new Terminal.Providers.Processing.Galmevo.BillingProtocol();
            Preloader.Instance.Show("~ОТРИМАННЯ ДАНИХ З СЕРВЕРУ...");
            try
            {
                // The expiry is counted from the moment before the request, e.g. a code with 120
                // expiry seconds requested at time T stays valid until T + 120 s.
                var utcNow = DateTime.Now;

                var response = bp.GetPayerConfirmCode(_phoneNumber, (int)PayerIdentConfirmMethod.Call, _chequesIds);

                Preloader.Instance.Close();

                if (response.Result == PaymentStatus.Ok)
                {
                    if (!string.IsNullOrEmpty(response.ConfirmCode))
                    {
                        utcNow = utcNow.AddSeconds(response.ConfirmCodeTimeExpireSeconds);

                        // A code received again gets its expiry replaced instead of a
                        // duplicate-key failure.
                        if (_confirmCodes.ContainsKey(response.ConfirmCode))
                            _confirmCodes[response.ConfirmCode] = utcNow;
                        else
                            _confirmCodes.Add(response.ConfirmCode, utcNow);

                        result = true;

                        // Limits are replaced only by responses that carry a code.
                        _chequeIdsLimits = response.ChequeIdsLimits;
                    }

                    // A server message is shown even when no code came back, in which case the
                    // result stays false.
                    if (!string.IsNullOrEmpty(response.AnswerMessage))
                        MessageBox.Show(SharedElements.MessageBoxTitle, response.AnswerMessage, MessageBoxButtons.OkOnly, null, 10000);
                }
                else
                {
                    MessageBox.Show(SharedElements.MessageBoxTitle, "~Не вдалось з'єднатись з сервером.\nСпробуйте пізніше", MessageBoxButtons.OkOnly, null, 10000);
                    // This return skips ShowCallAgainButton below; the finally block still runs.
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logs.AppError.Warning(ex.ToString());
                // After an exception the result stays false, but the call-again timer still
                // starts.
                MessageBox.Show(SharedElements.MessageBoxTitle, "~Не вдалось з'єднатись з сервером.\nСпробуйте пізніше", MessageBoxButtons.OkOnly, null, 10000);
            }
            finally
            {
                // In phone mode Next is re-enabled so the payer can retry; in code mode the typed
                // digits control it.
                if (!_isPasswordMode)
                    _buttonNext.Enabled = true;

                Preloader.Instance.Close();
            }

            ShowCallAgainButton();

            return result;
        }

        /// <summary>
        /// Puts the symbol into the first empty '*' slot. When no slot remains, submits immediately
        /// in auto-submit code mode and otherwise enables Next; a full display ignores further
        /// digits.
        /// </summary>
        private void AddSymbol(string symbol)
        {
            // The masks used here are short, so their indexes fit in an sbyte.
            var firstIndex = (sbyte)_display.Text.IndexOf('*');
            if (firstIndex == -1)
                return;

            _display.Text = _display.Text.Remove(firstIndex, 1);
            _display.Text = _display.Text.Insert(firstIndex, symbol);
            if (!_display.Text.Contains("*"))
            {
                if (_isPasswordMode && _autoNext)
                    Next();
                else
                    _buttonNext.Enabled = true;
            }
        }

        /// <summary>
        /// Next is enabled only for a non-empty display with every slot filled; without a mask any
        /// non-empty text enables it.
        /// </summary>
        private void CheckNumber()
        {
            if (_display.Text.Contains("*") || _display.Text.Length == 0)
            {
                _buttonNext.Enabled = false;
            }
            else _buttonNext.Enabled = true;
        }

        public override void Draw()
        {
            if (Visibled)
                Draw(GraphicInstance.SpriteBatch);
        }

        /// <summary>
        /// Draws a dimmed screen behind the panel, the two background layers and the children, then
        /// runs a pending mode switch once and clears it.
        /// </summary>
        public override void Draw(SpriteBatch spriteBatch)
        {
            if (!Visibled)
                return;

            ControlUtils.DrawDisabledBG();

            Primitives2D.FillRectangle(spriteBatch, Rect, Theme.Instance.BgColorBottomLayer);
            spriteBatch.Draw(LoaderTextureFont.Atlas, Rect, LoaderTextureFont.BackgroundLayer, Theme.Instance.BgColorTopLayer);

            base.Draw(spriteBatch);
            _labelInfo.Draw(spriteBatch);

            // The picture is drawn only in code-entry mode.
            if (_isPasswordMode)
                _image.Draw(spriteBatch);

            if (_modeChanger != null)
            {
                _modeChanger.Invoke();
                _modeChanger = null;
            }
        }

        /// <summary>
        /// Child controls get the click only while visible, and the panel always reports false to
        /// its caller.
        /// </summary>
        public override bool ClickInControl()
        {
            if (Visibled)
                base.ClickInControl();

            return false;
        }

        /// <summary>
        /// Left empty so the panel keeps the fixed Rect set in the constructor.
        /// </summary>
        public override void SetPosition(int x, int y)
        {
        }

        public override void Offset(int x, int y)
        {
        }

        /// <summary>
        /// Wraps the info text to the panel width less 60 px and centers it; text of more than
        /// three lines is raised by one line height so it stays within the panel, and the block is
        /// shifted 170 px right of the panel's centered position.
        /// </summary>
        private string FormatInfoText(string s)
        {
            var newtext = ControlHelper.TextBlockLeftAlign(s, _textPanel.Rect.Width - 60, _labelInfo.Font);

            newtext = ControlHelper.TextCentering(newtext, _labelInfo.Font, out var v);

            var yy = newtext.Count(x => x == '\n') > 3 ? _textPanel.Rect.Y + _textPanel.Rect.Height / 2 - (int)_labelInfo.Font.MeasureString("A").Y : _textPanel.Rect.Y + _textPanel.Rect.Height / 2;

            _labelInfo.SetPosition(170 + (_textPanel.Rect.Width - (int)v.X) / 2, yy);

            return newtext;
        }
    }
}
