/*
 * Runs a kiosk screen for reconciling stray cash. On entry it lists payments still waiting to be
 * sent, deferred payment-creation tasks, banknotes not tied to any payment, and a per-banknote
 * comparison between the terminal's last incassation and the one reported by billing. One instance
 * is built with its fixed buttons, and Initialize rebuilds the data labels in _controls on each
 * visit; Update routes clicks and Draw paints four coloured bands plus the controls. The accept
 * button runs Start, which creates a payment and turns the bill validator on, and each accepted
 * note then reaches the static ReceiveMoney, which adds it to that payment. The exit button
 * submits that payment in the background and calls the exit callback; Remove stops the validator
 * and clears the billing incassation.
 */
namespace Terminal.Payment.UI
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using Entities;
    using Logic.LifeCycle;
    using Logic.Payments;
    using Microsoft.Xna.Framework;
    using Providers.Storage;
    using Service.Loging;
    using Service.Settings;
    using XNA.Controls;
    using XNA.Themes;

    internal class RepairIncass : Screen
    {
        /// <summary>
        /// Static so that the static ReceiveMoney and the instance share it; true only between a
        /// successful Start and the next Remove.
        /// </summary>
        private static bool _validatorAccept;
        /// <summary>
        /// Exit callback supplied through Initialize; a null parameter keeps the callback from an
        /// earlier visit.
        /// </summary>
        private static Action _exit;
        /// <summary>
        /// Created by Start and reset to null by Initialize, so the exit button only submits a
        /// payment begun during the current visit.
        /// </summary>
        private static PaymentLogic _payLogic;
        /// <summary>
        /// Status label shared with ReceiveMoney, which overwrites it with the list of accepted
        /// nominals.
        /// </summary>
        private static Label _labelState;
        private Incassation _lastIncass;
        /// <summary>
        /// Bands painted by Draw. Initialize stacks regions 1 to 3 from top to bottom, each
        /// starting at the bottom edge of the previous one; region 4 is the fixed right-hand
        /// column.
        /// </summary>
        private Rectangle _rectRegion1Dest;
        private Rectangle _rectRegion2Dest;
        private Rectangle _rectRegion3Dest;
        private Rectangle _rectRegion4Dest;
        private Rectangle _background;
        private ButtonZoomable _buttonStarValidator;
        private ButtonZoomable _buttonToHome;
        private Button _buttonInfo;
        private Panel _dialog;
        private Label _labelTitle;
        /// <summary>
        /// Controls that Update and Draw walk in order.
        /// </summary>
        private List<Control> _controls;
        /// <summary>
        /// Set when waiting payments or deferred tasks were found; the later label positions depend
        /// on it.
        /// </summary>
        private bool _paymentsExists;
        #region Singleton

        internal static RepairIncass Instance { get; }

        /// <summary>
        /// The single instance is built here. A failure is logged as fatal and rethrown, so any
        /// later use of the type fails as well.
        /// </summary>
        static RepairIncass()
        {
            try
            {
                Instance = new RepairIncass();
            }
            catch (Exception ex)
            {
                Logs.AppError.Fatal(ex.ToString());
                throw;
            }
        }

        #endregion

        /// <summary>
        /// Builds only the controls whose content never changes; every data-dependent label is
        /// created in Initialize.
        /// </summary>
        private RepairIncass()
            : base(InterfacePage.MessageIncass)
        {
            _background = new Rectangle(0, 115, GraphicInstance.Window.Width, GraphicInstance.Window.Height - 299);
            _controls = new List<Control>();
            _labelTitle = new Label(30, 119, Theme.Instance.GetLabelColor(LabelPurpose.DefaultTitle), Fonts.OpenSansBold28);
            _labelState = new Label(971, 320, Color.DarkMagenta, Fonts.OpenSans15);
            // Right-hand column: x 945 plus width 335 ends at 1280, next to the 945-wide data
            // bands on the left.
            _rectRegion4Dest = new Rectangle(945, 180, 335, 787);
            _buttonStarValidator = new ButtonZoomable(1036, 202, 220, 80, ButtonZoomableRadius.Normal)
            {
                Name = "AcceptMoney",
                Font = Fonts.OpenSansSemiBold15,
                UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.DefaultEdit),
                UsualTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.DefaultEdit),
                Unit = nameof(RepairIncass),
            };
            _buttonStarValidator.SetText("~Відправити\nзайві гроші");
            _buttonStarValidator.OnClickAsync += Start;
            // The shared arrow is rotated by 270 degrees and then attached to the exit button
            // further down.
            var arrow = SharedElements.Arrow;
            arrow.SetPosition(30, 30);
            arrow.Angle = 270f;
            _buttonToHome = new ButtonZoomable(30, 860, 320, 90, ButtonZoomableRadius.Normal)
            {
                Name = "ToHome"
            };
            _buttonToHome.SetText("~ВИХІД");
            _buttonToHome.Unit = nameof(RepairIncass);
            _buttonToHome.Font = Fonts.OpenSansSemiBold17;
            _buttonToHome.UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.Exit);
            _buttonToHome.UsualTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.Exit);
            _buttonToHome.OnClickAsync += (control) =>
            {
                // A payment is submitted only if Start created one during this visit and its
                // status is still Start.
                if (_payLogic != null && _payLogic.GetCurrentPayment().Status == PaymentStatus.Start)
                {
                    // The caller's thread name is read before Task.Run so that the worker thread
                    // can be named after it with a suffix.
                    var threadName = Thread.CurrentThread.Name;
                    Task.Run(() =>
                    {
                        try
                        {
                            Thread.CurrentThread.SetName(threadName + "/t_130");
                            // Pay runs off the calling thread. A Wait answer puts the payment in
                            // the ExecuteDepositedPayments queue for later completion; any other
                            // answer is only logged. Exceptions are logged as warnings and go no
                            // further.
                            var createAnswer = _payLogic.Pay();
                            if (createAnswer.Answer == Providers.Processing.PaymentAgregateAnswerType.Wait)
                            {

                                Logic.LifeCycle.ExecuteDepositedPayments.Instance.Enqueue(_payLogic.GetCurrentPayment());
                                Logs.Main.Info("Платеж з лишними купюрами отправлен на допроводку");
                            }
                            else
                            {
                                Logs.Main.Info("Платеж з лишними купюрами успешно проведен");
                            }
                        }
                        catch (Exception ex)
                        {
                            Logs.AppError.Warning(ex.ToString());
                        }
                    });
                }
                // Runs at once without waiting for the background task, and relies on an earlier
                // Initialize having stored an Action.
                _exit();
            };
            _buttonToHome.Controls.Add(arrow);
            _buttonInfo = new Button(950, 202, 71, 71, nameof(IconsForButtons.RoundedRect25))
            {
                Unit = nameof(RepairIncass),
                Name = nameof(IconsForButtons.Info),
                BackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.Info),
                TextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.Info),
                Font = Fonts.OpenSansSemiBold33
            };
            _buttonInfo.SetText("?");
            _buttonInfo.OnClickAsync += ShowInfo;
            // Centred dialog: x 410 with width Window.Width − 820 leaves 410 on each side, and y
            // 355 with height Window.Height − 710 leaves 355 above and below.
            _dialog = new Panel(410, 355, GraphicInstance.Window.Width - 820, GraphicInstance.Window.Height - 710, PanelType.Panel3, ButtonZoomableRadius.Shot) { Color = Theme.Instance.BgColorMessageBox };
            var buttonCloseInfoPage = new Button(440, -40, 0, 0, nameof(SharedIcon.IconClose)) { BackColor = Color.Orange };
            buttonCloseInfoPage.OnClickSync += CloseInfo;
            _dialog.Controls.Add(buttonCloseInfoPage);
            var infoPanel = new Label(15, 15, Theme.Instance.GetLabelColor(LabelPurpose.DefaultUsual), Fonts.OpenSans15);
            infoPanel.SetText("Цей розділ призначений для проведення вільних банкнот.\n" +
                              "Просто увімкніть банкнотоприймач, дочекайтесь готовності програми до прийому банкнот, та вставляйте всі банкноти по одній без довгих пауз.\nДочекайтесь, доки процес не завершиться, перш ніж вийти з цієї фунціональності".TextBlockLeftAlign(420,infoPanel.Font));
            _dialog.Controls.Add(infoPanel);
            // Hidden until the info button is pressed. While it is visible, Update sends clicks to
            // it alone.
            _dialog.Visibled = false;

        }

        /// <summary>
        /// Resets the payment and rebuilds every data label, then stacks regions 1, 2 and 3. Each
        /// one's position comes from the one above it, so the order of the blocks below matters.
        /// </summary>
        internal override bool Initialize(object parameter)
        {
            _payLogic = null;
            if (parameter != null)
                _exit = parameter as Action;
            _buttonStarValidator.Enabled = true;
            _labelTitle.SetText("ДОДАТКОВІ ДАНІ З ГРОШЕЙ");
            // Clearing and then re-adding the five fixed controls drops the labels left from a
            // previous visit.
            _controls.Clear();
            _controls.Add(_buttonToHome);
            _controls.Add(_buttonStarValidator);
            _controls.Add(_buttonInfo);
            _controls.Add(_labelTitle);
            _controls.Add(_labelState);
            var del = new CheckStrongIncass();
            var waits = del.GetWaitingPayments();
            if (waits.Length != 0)
            {
                _paymentsExists = true;
                _labelTitle.SetText("ПРОБЛЕМИ ІНКАСАЦІЇ");
                var title1 = new Label(50, 200, Color.Red, Fonts.OpenSansSemiBold19);
                title1.SetText("Платежі, що очікують підключення до інтернет:");

                _controls.Add(title1);
                var title1column = new Label(50, 240, Color.DarkGray, Fonts.OpenSansSemiBold19);
                title1column.SetText("Сервіс                                    Реквізит             Повна сума     Дата оплати");
                _controls.Add(title1column);
                var names = new Label(50, 280, Color.Black, Fonts.OpenSansSemiBold15);
                var identitys = new Label(350, 280, Color.Black, Fonts.OpenSansSemiBold15);
                var totlalAmounts = new Label(600, 280, Color.Black, Fonts.OpenSansSemiBold15);
                var dates = new Label(700, 280, Color.Black, Fonts.OpenSansSemiBold15);
                var namesSb = new StringBuilder(300);
                var identsSb = new StringBuilder(300);
                var amountSb = new StringBuilder(300);
                var dateSb = new StringBuilder(300);
                // The int counter lets this loop cover any number of rows.
                for (int i = 0; i < waits.Length; i++)
                {
                    var item = ApplicationConfig.Instance.Dictionaries.GetItem(waits[i].ItemId);
                    if (item != null)
                    {
                        // Names longer than 20 characters keep their first 20 and gain "...". A
                        // 25-character name becomes 23 characters. Only the UA name reaches the
                        // label.
                        var name = item.Name("UA").Length > 20 ? item.Name("UA").Substring(0, 20) + "..." : item.Name("UA");
                        var name2 = item.Name("RU").Length > 20 ? item.Name("RU").Substring(0, 20) + "..." : item.Name("RU");
                        var name3 = item.Name("EN").Length > 20 ? item.Name("EN").Substring(0, 20) + "..." : item.Name("EN");

                        namesSb.Append(name);
                    }
                    else
                        namesSb.Append(waits[i].ItemId.ToString() + " сервіс");

                    namesSb.Append(Environment.NewLine);
                    // Each column is one multi-line label. Rows stay aligned because every pass
                    // appends exactly one newline to each builder. Each waiting payment is
                    // expected to carry at least one additional ident.
                    identsSb.Append(waits[i].AdditionalIdents[0] + Environment.NewLine);
                    amountSb.Append(waits[i].TotalAmount.ToString("F") + Environment.NewLine);
                    dateSb.Append(waits[i].Created.ToString("G") + Environment.NewLine);
                }
                names.SetText(namesSb.ToString());
                identitys.SetText(identsSb.ToString());
                totlalAmounts.SetText(amountSb.ToString());
                dates.SetText(dateSb.ToString());
                _controls.Add(names);
                _controls.Add(identitys);
                _controls.Add(totlalAmounts);
                _controls.Add(dates);
                // x y w h
                _rectRegion1Dest = new Rectangle(0, 180, 945, dates.Rect.Height + title1.Rect.Height + title1column.Rect.Height + 20);
            }
            else
                _paymentsExists = false;
            // Deferred PaymentCreate tasks are counted in storage. Any count above zero marks the
            // screen as showing problems.
            var count = TotalStorage.Instance.TaskData.CountByType(TaskType.PaymentCreate);
            if (count > 0)
            {
                _labelTitle.SetText("ПРОБЛЕМИ ІНКАСАЦІЇ");
                var title2 = new Label(50, _paymentsExists ? _rectRegion2Dest.Y + _rectRegion2Dest.Height : 180, Color.Red,
                    Fonts.OpenSansSemiBold19);
                title2.SetText("У вас є " + count + " відкладених завдань на створення\nі проведення платежів");
                _controls.Add(title2);
                // Region 1 is resized to this label's height plus 20 pixels.
                _rectRegion1Dest = new Rectangle(0, 180, 945, title2.Rect.Height + 20);
                _paymentsExists = true;
            }
            else if (!_paymentsExists)
            {
                _rectRegion1Dest = new Rectangle(0, 180, 945, 100);
                // Centres the line in the 100-pixel band that starts at y 180. If "A" measured 28
                // pixels high, y would be (100 − 28) / 2 + 180 = 216.
                var title3 = new Label(40, (100 - (int)Fonts.OpenSansSemiBold20.MeasureString("A").Y) / 2 + 180, Color.Black, Fonts.OpenSansSemiBold20);
                title3.SetText("Завислі платежі відсутні");
                _controls.Add(title3);
            }

            var nominals = TotalStorage.Instance.FreeBanknote.Load();

            var banknoteCount = nominals.Count();
            if (banknoteCount > 0)
            {
                // The free-banknote block starts at the bottom of region 1, with its column header
                // 40 pixels lower and its rows 80 pixels lower.
                var title2 = new Label(50, _rectRegion1Dest.Y + _rectRegion1Dest.Height, Color.Red, Fonts.OpenSansSemiBold19);
                title2.SetText("Банкноти, що не приєднались до платежів:");
                _controls.Add(title2);
                var title3 = new Label(50, _rectRegion1Dest.Y + _rectRegion1Dest.Height + 40, Color.DarkGray, Fonts.OpenSansSemiBold19);
                title3.SetText("Номінал  Дата");
                _controls.Add(title3);
                var value1 = new Label(50, _rectRegion1Dest.Y + _rectRegion1Dest.Height + 80, Color.Black, Fonts.OpenSansSemiBold15);
                var title4 = new Label(150, _rectRegion1Dest.Y + _rectRegion1Dest.Height + 80, Color.Black, Fonts.OpenSansSemiBold15);
                var nominalsSb = new StringBuilder(50);
                var dateSb = new StringBuilder(300);
                // ElementAt re-walks the sequence on every call. The int counter lets the loop
                // cover any number of banknotes.
                for (int i = 0; i < banknoteCount; i++)
                {
                    nominalsSb.Append(nominals.ElementAt(i).Nominal);
                    dateSb.Append(nominals.ElementAt(i).Date.ToString("G"));
                    nominalsSb.Append(Environment.NewLine);
                    dateSb.Append(Environment.NewLine);
                }
                value1.SetText(nominalsSb.ToString());
                title4.SetText(dateSb.ToString());
                _controls.Add(value1);
                _controls.Add(title4);
                // Region 2 height is the height of the date column plus the height of its header.
                _rectRegion2Dest = new Rectangle(0, _rectRegion1Dest.Y + _rectRegion1Dest.Height, 945, title4.Rect.Height + title3.Rect.Height);
            }
            else
            {
                // With no free banknotes, region 2 is a fixed 100-pixel band holding a single
                // message.
                _rectRegion2Dest = new Rectangle(0, _rectRegion1Dest.Y + _rectRegion1Dest.Height, 945, 100);
                var title3 = new Label(40, _rectRegion1Dest.Y + _rectRegion1Dest.Height + 30, Color.Black, Fonts.OpenSansSemiBold20);
                title3.SetText("Вільні банкноти відсутні");
                _controls.Add(title3);
            }

            // A null billing incassation gets its own message band in region 3.
            if (Commons.IncassFromBilling != null)
            {
                Label valueNotExists = null;
                // Only Fail, SpecialInquiryStatus and Success are handled. Any other status adds
                // no label and leaves region 3 as it was.
                switch (Commons.IncassFromBilling.Result)
                {
                    case PaymentStatus.Fail:
                    case PaymentStatus.SpecialInquiryStatus:
                        _rectRegion3Dest = new Rectangle(0, _rectRegion2Dest.Y + _rectRegion2Dest.Height, 945, 100);
                        valueNotExists = new Label(40, _rectRegion2Dest.Y + _rectRegion2Dest.Height + 30, Color.Black, Fonts.OpenSansSemiBold20);
                        if (Commons.IncassFromBilling.Result == PaymentStatus.SpecialInquiryStatus)
                            valueNotExists.SetText("Поточна інкасація відсутня на сервері");
                        else
                            valueNotExists.SetText("Поточна інкасація закрилась на сервері раніше");
                        break;
                    case PaymentStatus.Success:
                        {
                            _lastIncass = TotalStorage.Instance.MoneyEncashmentData.GetLast();
                            // The last local incassation is compared with billing's nominals. A
                            // per-nominal table is built only when they differ.
                            if (!_lastIncass.IsEquals(Commons.IncassFromBilling.Nominals.ToList()))
                            {
                                _labelTitle.SetText("ПРОБЛЕМИ ІНКАСАЦІЇ");
                                var title2 = new Label(50, _rectRegion2Dest.Y + _rectRegion2Dest.Height, Color.Green, Fonts.OpenSansSemiBold19);
                                title2.SetText("Різниця в інкасаціях");
                                _controls.Add(title2);
                                // Both sides are narrowed to banknotes and sorted by ascending
                                // nominal, so the columns follow the terminal's order.
                                var compareList = Commons.IncassFromBilling.Nominals.Where(x => x.Type == MoneyType.Banknote).OrderBy(x => x.Nominal);
                                var listClient = _lastIncass.Nominals.Where(x => x.Type == MoneyType.Banknote).OrderBy(x => x.Nominal);
                                // One column per local banknote nominal plus a trailing legend
                                // column, 60 pixels apart from x 50. With three nominals the
                                // legend sits at 50 + 3·60 = 230.
                                var labels = new Label[listClient.Count() + 1];
                                for (byte i = 0; i < labels.Length; i++)
                                {
                                    labels[i] = new Label(50 + i * 60, _rectRegion2Dest.Y + _rectRegion2Dest.Height + 50, Color.Black, Fonts.OpenSansSemiBold15);
                                }
                                var sb = new StringBuilder(50);
                                // Server counts are matched to local nominals by value. A nominal
                                // missing on the server counts as zero.
                                for (int i = 0; i < listClient.Count(); i++)
                                {
                                    var serverCount = compareList.Where(x => x.Nominal == listClient.ElementAt(i).Nominal).Select(x => x.Count).FirstOrDefault();
                                    // Each column reads nominal, billing count and terminal count
                                    // on three lines. Nominal 100 with billing 5 and terminal 4
                                    // gives "100", "5", "4" and turns red.
                                    sb.Append(listClient.ElementAt(i).Nominal);
                                    sb.Append(Environment.NewLine);
                                    sb.Append(serverCount);
                                    sb.Append(Environment.NewLine);
                                    sb.Append(listClient.ElementAt(i).Count);
                                    labels[i].SetText(sb.ToString());
                                    sb.Clear();
                                    if (serverCount != listClient.ElementAt(i).Count)
                                        labels[i].Color = Color.Red;
                                }

                                // The legend in the last column has three lines that match the
                                // three rows of every column.
                                labels[listClient.Count()].SetText("Банкноти\nБілінг\nТермінал");
                                _controls.AddRange(labels);

                                // The comparison table gets a fixed 460-pixel band.
                                _rectRegion3Dest = new Rectangle(0, _rectRegion2Dest.Y + _rectRegion2Dest.Height, 945, 460);
                            }
                            else
                            {
                                _rectRegion3Dest = new Rectangle(0, _rectRegion2Dest.Y + _rectRegion2Dest.Height, 945, 100);
                                valueNotExists = new Label(40, _rectRegion2Dest.Y + _rectRegion2Dest.Height + 30, Color.Black, Fonts.OpenSansSemiBold20);
                                valueNotExists.SetText("Дані інкасації на сервері і клієнті співпадають");
                            }
                        }
                        break;
                }

                // Only the Fail, SpecialInquiryStatus and matching-data cases create this label.
                if (valueNotExists != null)
                    _controls.Add(valueNotExists);
            }
            else
            {
                _rectRegion3Dest = new Rectangle(0, _rectRegion2Dest.Y + _rectRegion2Dest.Height, 945, 100);
                var valueNotExists = new Label(40, _rectRegion2Dest.Y + _rectRegion2Dest.Height + 30, Color.Black, Fonts.OpenSansSemiBold20);
                valueNotExists.SetText("Не вдалося отримати інкасацію з серверу");
                _controls.Add(valueNotExists);
            }
            // Commons.CurentTime is set to 100 on every entry; ReceiveMoney later sets it to
            // Commons.MaxTime.
            Commons.CurentTime = 100;
            return true;
        }

        private void ShowInfo(Control control)
        {
            // Only sets the flag. Update and Draw give the dialog its modal handling.
            _dialog.Visibled = true;
        }

        public void CloseInfo(Control control)
        {
            _dialog.Visibled = false;
        }

        /// <summary>
        /// The button is disabled first, so a second press cannot start another payment. The
        /// payment carries one empty ident. Up to six CheckDetails attempts are made, and the first
        /// CorrectAnketa answer starts the validator and returns. If all six fail, the button stays
        /// disabled and the label shows attempt 6 until the next Initialize.
        /// </summary>
        private void Start(Control control)
        {
            _buttonStarValidator.Enabled = false;
            var payment = new Entities.Payment();
            payment.Created = DateTime.Now;
            payment.ItemId = 1617;
            payment.AdditionalIdents.Add("");
            payment.Type = PaymentType.ForPayment;
            _payLogic = new PaymentLogic();
            for (byte i = 0; i < 6; i++)
            {
                _labelState.SetText("Створення платежу, спроба " + (i+1));
                var answer = _payLogic.CheckDetails(payment, null, null, true);
                if (answer.Answer == Providers.Processing.CheckIdentAgregateAnswerType.CorrectAnketa)
                {
                    _labelState.SetText("Платіж створено,\nрозпочинаємо прийом \nбанкнот");
                    Engine.Equipment.Instance.StartValidator();
                    _validatorAccept = true;
                    return;
                }
            }
        }

        /// <summary>
        /// The validator is stopped only if Start turned it on. Clearing IncassFromBilling makes
        /// the next Initialize show the server-failure message unless it is filled again.
        /// </summary>
        internal override void Remove(InterfacePage nextPage)
        {
            if (_validatorAccept)
            {
                Engine.Equipment.Instance.StopValidator();
                _validatorAccept = false;
            }
            Commons.IncassFromBilling = null;
        }

        internal override void Update(GameTime gameTime)
        {
            // While the dialog is open, clicks go to it alone and the screen's own controls are
            // ignored.
            if (_dialog.Visibled)
            {
                _dialog.ClickInControl();
                return;
            }

            for (byte i = 0; i < _controls.Count; i++)
            {
                _controls[i].ClickInControl();
            }
        }

        internal override void Draw(GameTime gameTime)
        {
            // Bands are filled first as backgrounds, then the controls on top. The dimming overlay
            // and the dialog come last, so they cover everything else.
            Primitives2D.FillRectangle(GraphicInstance.SpriteBatch, _rectRegion1Dest, Color.Bisque);
            Primitives2D.FillRectangle(GraphicInstance.SpriteBatch, _rectRegion2Dest, Color.Lavender);
            Primitives2D.FillRectangle(GraphicInstance.SpriteBatch, _rectRegion3Dest, Color.MistyRose);
            Primitives2D.FillRectangle(GraphicInstance.SpriteBatch, _rectRegion4Dest, Color.LightCyan);
            for (byte i = 0; i < _controls.Count; i++)
            {
                _controls[i].Draw(GraphicInstance.SpriteBatch);
            }

            if (_dialog.Visibled)
            {
                ControlUtils.DrawDisabledBG();
                _dialog.Draw(GraphicInstance.SpriteBatch);
            }
        }

        /// <summary>
        /// Accepts every nominal: the value is never inspected.
        /// </summary>
        internal static bool DefinedBanknote(decimal banknote)
        {
            return true;
        }

        /// <summary>
        /// Expects _payLogic to have been set by a successful Start. Each note is added to the
        /// current payment, and the label is then rebuilt from all of that payment's nominals.
        /// </summary>
        internal static bool ReceiveMoney(decimal nominal, MoneyType moneyType)
        {
            Commons.CurentTime = Commons.MaxTime;
            _payLogic.AddMoneyCash(nominal, moneyType, false);
            var listNewNominal = _payLogic.GetCurrentPayment().Nominals.Select(x => x.Nominal).ToArray();
            var strBuilder = string.Empty;
            // i counts the characters on the current line. While i is below 30, each nominal gets
            // "; " appended; the first nominal reached at 30 or more ends the line instead. For
            // repeated 500s, five entries bring i to 30, so the sixth is written as "500" plus a
            // newline and i returns to 0.
            for (int i = 0, j = 0; j < listNewNominal.Length; j++)
            {
                var strNominal = listNewNominal[j].ToString();
                if (i < 30)
                {
                    strNominal += ";  ";
                    i += strNominal.Length;
                }
                else
                {
                    strNominal += Environment.NewLine;
                    i = 0;
                }
                strBuilder += strNominal;
            }

            _labelState.SetText(strBuilder);
            return true;
        }
    }
}
