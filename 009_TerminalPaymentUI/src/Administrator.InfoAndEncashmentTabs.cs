/*
 * Builds two tabs of the Administrator screen. The information tab shows connection state and
 * traffic, banknote acceptor statistics, printer status with a printed-cheque count, and CPU,
 * memory and disk readings, each in its own sub-panel, with buttons that reset the stored
 * statistics. The encashment tab shows a list of encashments and has print, additional-functions
 * and send buttons, plus a button that shows pending messages when there are any. Each tab method
 * records _selectedIndexTab, clears _controls and rebuilds every control from scratch, so nothing
 * survives a tab switch except the fields it assigns (_timer, _panel1, _buttonSendIncass, the line
 * rectangles). ShowMessage shows the messages one by one as modal boxes on a background task and
 * deletes each message once it is acknowledged.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Microsoft.Xna.Framework;
using Terminal.Engine;
using Terminal.Entities;
using Terminal.ManagerApplication;
using Terminal.Providers.Hardware.Modem;
using Terminal.Providers.Network;
using Terminal.Providers.Processing;
using Terminal.Providers.Security;
using Terminal.Providers.Storage;
using Terminal.Service.Loging;
using XNA.Controls;
using XNA.Themes;
using Timer = System.Timers.Timer;

namespace Terminal.Payment.UI {
    internal partial class Administrator : Screen {
        /// <summary>
        /// Rebuilds the information tab. Besides _controls, it empties _authControls and drops the
        /// login label, password label, enter button and keyboard references, so none of the login
        /// form carries over into this tab.
        /// </summary>
        private void TabInfo() {
            _selectedIndexTab = 0; // запоминаем номер вкладки.
            _controls.Clear();
            _authControls.Clear();

            _labelLogin = null;
            _labelPassword = null;
            _buttonToEnter = null;
            _keyBoard = null;
            // The outer panel sits at screen coordinates. The four 525x300 child panels below are
            // placed relative to it in a 2x2 grid (x 60 or 669, y 25 or 355).
            var panel1 = new Panel(30, 130, 1220, 680, PanelType.Shadow) {WithShadow = true, Color = new Color(0, 0, 0, 40)};


            var panel1_1 = new Panel(60, 25, 525, 300, PanelType.Shadow) {Color = new Color(0, 0, 0, 40), WithShadow = true};
            panel1.Controls.Add(panel1_1);

            var panel2_1 = new Panel(60, 355, 525, 300, PanelType.Shadow) {Color = new Color(0, 0, 0, 40), WithShadow = true};
            panel1.Controls.Add(panel2_1);

            var panel3_1 = new Panel(669, 25, 525, 300, PanelType.Shadow) {Color = new Color(0, 0, 0, 40), WithShadow = true};
            panel1.Controls.Add(panel3_1);

            var panel4_1 = new Panel(669, 355, 525, 300, PanelType.Shadow) {Color = new Color(0, 0, 0, 40), WithShadow = true};
            panel1.Controls.Add(panel4_1);

            // Each rotated label carries two captions separated by runs of spaces. Rotated by 270
            // degrees, the text reads bottom to top, so the first caption sits beside the lower
            // panel of a column and the second beside the upper one: banknote acceptor and
            // internet on the left, computer and printer on the right.
            var stateConnection = new[] {new Label(13, 640, _textColor, Fonts.OpenSansBold18), new Label(621, 590, _textColor, Fonts.OpenSansBold18)};
            stateConnection[0].Angle = 270;
            stateConnection[0].SetText("БАНКНОТОПРИЙМАЧ                        ІНТЕРНЕТ");
            stateConnection[1].SetText("КОМП'ЮТЕР                                    ПРИНТЕР");
            stateConnection[1].Angle = 270;

            panel1.Controls.Add(stateConnection[0]);
            panel1.Controls.Add(stateConnection[1]);

            var labelStateConnectionValue = new Label(200, 12, _textColor, Fonts.OpenSansSemiBold15);
            // Leading spaces pad the value to the right of the caption. The timer set up at the
            // end of this method later replaces this text with different wording.
            labelStateConnectionValue.SetText(SupportConnection.State == ConnectionStates.Connected ? "    ПІД'ЄДНАНО" : "    ВІД'ЄДНАНО");

            var labelStateConnection = new Label(30, 12, _textColor, Fonts.OpenSans15);
            labelStateConnection.SetText("Стан підключення:");

            var labelTrafficNames = new Label(50, 70, _titleColor, Fonts.OpenSans14) {LineSpacing = 1.5};
            labelTrafficNames.SetText("Трафік                  День                    Місяць\nВідправлено\nОтримано\nВсього");
            var labelTrafficDay = new Label(195, 110, _textColor, Fonts.OpenSansSemiBold14) {LineSpacing = 1.5};
            // Day and month traffic are read once, when the tab is built. Each total line is
            // Output + Input of the same period.
            var trafficForDay = TotalStorage.Instance.TrafficData.LoadForDay();
            var trafficForMonth = TotalStorage.Instance.TrafficData.LoadForMonth();
            labelTrafficDay.SetText($"{ConvertToMegabytes(trafficForDay.Output)}\n{ConvertToMegabytes(trafficForDay.Input)}\n{ConvertToMegabytes(trafficForDay.Output + trafficForDay.Input)}");
            var labelTrafficMonth = new Label(350, 110, _textColor, Fonts.OpenSansSemiBold14) {LineSpacing = 1.5};
            labelTrafficMonth.SetText($"{ConvertToMegabytes(trafficForMonth.Output)}\n{ConvertToMegabytes(trafficForMonth.Input)}\n{ConvertToMegabytes(trafficForMonth.Output + trafficForMonth.Input)}");
            var planeEditTraffic = new Panel(0, 255, 525, 45, PanelType.On, ButtonZoomableRadius.Radius15) {Color = new Color(18, 73, 87)};
            var buttonEditTraffic = new Button(0, 255, 525, 45, default(Rectangle)) {
                Name = "Сброс трафика", Unit = "Administrator",
                Font = Fonts.OpenSansSemiBold15,
                PressedColor = Color.Transparent,
                BackColor = Color.Transparent,
                TextColor = _textColor,
            };
            buttonEditTraffic.SetText("СКИНУТИ ТРАФІК");
            // The modal's first button (index 0) clears all traffic records and reboots through
            // Manager. Any other answer rewrites the labels from the snapshot taken when the tab
            // was built, so they show the same numbers as before. The final argument 15000 is
            // passed through to ShowModal unchanged.
            buttonEditTraffic.OnClickAsync += (control) => {
                MessageBox.ShowModal(SharedElements.MessageBoxTitle, "Щоб видалити статистику за останній сеанс,\nтреба перезавантажити систему.\nВидалити статистику за останній сеанс?", MessageBoxButtons.YesNo, (index) => {
                    if (index == 0) {
                        TotalStorage.Instance.TrafficData.RemoveAll();
                        Manager.Reboot();
                        return;
                    }

                    var s = $"{ConvertToMegabytes(trafficForDay.Output)}\n{ConvertToMegabytes(trafficForDay.Input)}\n{ConvertToMegabytes(trafficForDay.Output + trafficForDay.Input)}";
                    labelTrafficDay.SetText(s);
                    labelTrafficMonth.SetText($"{ConvertToMegabytes(trafficForMonth.Output)}\n{ConvertToMegabytes(trafficForMonth.Input)}\n{ConvertToMegabytes(trafficForMonth.Output + trafficForMonth.Input)}");
                }, 15000);
            };

            panel1_1.Controls.Add(labelStateConnection);
            panel1_1.Controls.Add(labelStateConnectionValue);
            panel1_1.Controls.Add(labelTrafficNames);
            panel1_1.Controls.Add(labelTrafficDay);
            panel1_1.Controls.Add(labelTrafficMonth);
            panel1_1.Controls.Add(planeEditTraffic);
            panel1_1.Controls.Add(buttonEditTraffic);

            var labelBanknoteAcceptorState = new Label(30, 12, _textColor, Fonts.OpenSans15);
            labelBanknoteAcceptorState.SetText("Стан банкнотоприймача:");
            var labelBanknoteAcceptorStateValue = new Label(205, 12, _textColor, Fonts.OpenSansSemiBold15);
            labelBanknoteAcceptorStateValue.SetText(Commons.IsValidatorWorkingState() ? "                 РОБОЧИЙ" : "                 НЕ РОБОЧИЙ");
            var labelStatisticsNames = new Label(50, 90, _titleColor, Fonts.OpenSans14) {LineSpacing = 1.5};
            labelStatisticsNames.SetText("Статистика           День                      Всього\nПринято\nВідхилено");
            var labelBanknoteDay = new Label(210, 130, _textColor, Fonts.OpenSansSemiBold14) {LineSpacing = 1.5};
            var labelBanknoteTotal = new Label(375, 130, _textColor, Fonts.OpenSansSemiBold14) {LineSpacing = 1.5};

            // Records whose Date equals today's date in "yyyy-MM-dd" form set the day figures by
            // assignment, so a later matching record replaces an earlier one. Every record adds to
            // the totals. Example: {today: in 5, out 1} and {yesterday: in 3, out 2} give day 5/1
            // and total 8/3.
            var total = 0;
            var countInFull = 0;
            int countIn = 0, countOut = 0;
            var date = DateTime.Now.ToString("yyyy-MM-dd");
            foreach (var item in _statisticStorage.Load(TypeStatistics.Banknote)) {
                if (item.Date == date) {
                    countIn = item.ValueInside;
                    countOut = item.ValueOutside;
                }

                countInFull += item.ValueInside;
                total += item.ValueOutside;
            }

            labelBanknoteDay.SetText($"{countIn}\n{countOut}");
            labelBanknoteTotal.SetText($"{countInFull}\n{total}");
            var planeEditBanknote = new Panel(0, 255, 525, 45, PanelType.On, ButtonZoomableRadius.Radius15) {Color = new Color(18, 73, 87)};
            var buttonEditBanknote = new Button(0, 255, 525, 45, default(Rectangle)) {
                Name = "Сброс стат. купюр.", Unit = "Administrator",
                Font = Fonts.OpenSansSemiBold15,
                PressedColor = Color.Transparent,
                BackColor = Color.Transparent,
                TextColor = _textColor,
            };
            buttonEditBanknote.SetText("СКИНУТИ БАНКНОТИ");
            // Removes every banknote statistics record and zeroes both labels. It then sends
            // RefreshBanknoteStatistics through the message queue so the application side can
            // reload its own figures.
            buttonEditBanknote.OnClickAsync += (control) => {
                _statisticStorage.RemoveType(TypeStatistics.Banknote);
                labelBanknoteDay.SetText("0\n0");
                labelBanknoteTotal.SetText("0\n0");
                ClientMQ.Instance.Send(EventCreator.Application, EventType.RefreshBanknoteStatistics, null);
            };

            panel2_1.Controls.Add(labelBanknoteAcceptorState);
            panel2_1.Controls.Add(labelBanknoteAcceptorStateValue);
            panel2_1.Controls.Add(labelStatisticsNames);
            panel2_1.Controls.Add(labelBanknoteDay);
            panel2_1.Controls.Add(labelBanknoteTotal);
            panel2_1.Controls.Add(planeEditBanknote);
            panel2_1.Controls.Add(buttonEditBanknote);

            var labelPrinterState = new Label(30, 12, _textColor, Fonts.OpenSans15);
            labelPrinterState.SetText("Стан принтера:");
            var labelPrinterStateValue = new Label(200, 12, _textColor, Fonts.OpenSansSemiBold15);
            // This default stays when Equipment has no printer. It also stays for any status the
            // switch below does not list.
            labelPrinterStateValue.SetText("    НЕ ІНІЦІЙОВАНИЙ");
            if (Equipment.Instance.Printer != null) {
                var status = Equipment.Instance.Printer.GetStatus();
                switch (status) {
                    case Providers.Hardware.Printer.PrinterStatus.PrinterFault:
                        labelPrinterStateValue.SetText("ВІДСУТНІЙ ПАПІР");
                        break;
                    case Providers.Hardware.Printer.PrinterStatus.PrinterOffline:
                        labelPrinterStateValue.SetText("ВІДСУТНІЙ");
                        break;
                    case Providers.Hardware.Printer.PrinterStatus.Ok:
                        labelPrinterStateValue.SetText("ВІДМІННИЙ");
                        break;
                    case Providers.Hardware.Printer.PrinterStatus.PrinterOutOfPaper:
                        labelPrinterStateValue.SetText("ЗАКІНЧУЄТЬСЯ ПАПІР");
                        break;
                    case Providers.Hardware.Printer.PrinterStatus.PrinterUnknownStatus:
                        labelPrinterStateValue.SetText("НЕВІДОМА ПОМИЛКА");
                        break;
                    case Providers.Hardware.Printer.PrinterStatus.PrinterError:
                        labelPrinterStateValue.SetText("ПОМИЛКА ДРУКУ");
                        break;
                }
            }

            // The cheque count is the sum of ValueOutside over all print statistics records,
            // regardless of date.
            var statisticsCountCheque = _statisticStorage.Load(TypeStatistics.Print);
            var countCheque = 0;
            foreach (var item in statisticsCountCheque) {
                countCheque += item.ValueOutside;
            }

            var labelCountCheque = new Label(252, 120, _titleColor, Fonts.OpenSans13);
            labelCountCheque.SetText("    Надруковано чеків:");
            var labelCountChequeValue = new Label(335, 155, _textColor, Fonts.OpenSansSemiBold13);
            labelCountChequeValue.SetText(countCheque.ToString());
            var imagePrinter = new Image(125, 125, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconPrinterBig"));

            var planeEditCheque = new Panel(0, 255, 525, 45, PanelType.On, ButtonZoomableRadius.Radius15) {Color = new Color(18, 73, 87)};
            var buttonEditCheque = new Button(0, 255, 525, 45, default(Rectangle)) {
                Name = "Сброс стат. купюр.", Unit = "Administrator",
                Font = Fonts.OpenSansSemiBold15,
                PressedColor = Color.Transparent,
                BackColor = Color.Transparent,
                TextColor = _textColor,
            };
            buttonEditCheque.SetText("СКИНУТИ ЧЕКИ");
            // Removes all print statistics, blanks the count label (it does not set it to "0"),
            // and sends RefreshPrintStatistics through the message queue.
            buttonEditCheque.OnClickAsync += (control) => {
                _statisticStorage.RemoveType(TypeStatistics.Print);
                labelCountChequeValue.SetText("");
                ClientMQ.Instance.Send(EventCreator.Application, EventType.RefreshPrintStatistics, null);
            };

            panel3_1.Controls.Add(labelPrinterState);
            panel3_1.Controls.Add(labelPrinterStateValue);
            panel3_1.Controls.Add(labelCountCheque);
            panel3_1.Controls.Add(labelCountChequeValue);
            panel3_1.Controls.Add(imagePrinter);
            panel3_1.Controls.Add(planeEditCheque);
            panel3_1.Controls.Add(buttonEditCheque);

            // Pairs of 1-pixel rectangles one row apart form 2-pixel rules at five heights. They
            // are stored in fields and not added to any panel in this method.
            _rectLineH1 = new Rectangle(125, 257, 455, 1);
            _rectLineH2 = new Rectangle(125, 258, 455, 1);
            _rectLineH3 = new Rectangle(125, 298, 455, 1);
            _rectLineH4 = new Rectangle(125, 299, 455, 1);
            _rectLineH5 = new Rectangle(125, 336, 455, 1);
            _rectLineH6 = new Rectangle(125, 337, 455, 1);
            _rectLineH7 = new Rectangle(125, 606, 455, 1);
            _rectLineH8 = new Rectangle(125, 607, 455, 1);
            _rectLineH9 = new Rectangle(125, 647, 455, 1);
            _rectLineH10 = new Rectangle(125, 648, 455, 1);

            var imageProc1 = new Image(30, 30, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconCPU"));
            var imageProc2 = new Image(30, 226, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconCPU"));
            var imageHD1 = new Image(30, 126, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconHD"));
            var imageHD2 = new Image(284, 226, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconHD"));
            var imageTemper1 = new Image(54, 30, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconTemperature"));
            var imageTemper2 = new Image(54, 126, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconTemperature"));
            // The same temperature icon is drawn again at 25x48, shifted 4 px left and 3 px up,
            // tinted nearly opaque black, and layered with the coloured icon added after it.
            var imageLevelTemper1 = new Image(50, 27, 25, 48, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconTemperature")) {Color = new Color(0, 0, 0, 200)};
            var imageLevelTemper2 = new Image(50, 123, 25, 48, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconTemperature")) {Color = new Color(0, 0, 0, 200)};
            var imageMem1 = new Image(280, 30, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconMemory"));
            var imageMem2 = new Image(280, 126, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconMemory"));

            var labelCpuTemperHD = new Label(90, 23, _titleColor, Fonts.OpenSans13) {LineSpacing = 4.1f};
            labelCpuTemperHD.SetText("Темп. процесора:\nТемп. вінчестера:\nЗавант. процесора:");
            var labelMemoryDisck = new Label(340, 23, _titleColor, Fonts.OpenSans13) {LineSpacing = 4.1f};
            labelMemoryDisck.SetText("Вільної пам'яті:\nВикорис.о пам'яті:\nВільно на диску:");
            var labelCpuTemperHDInfo = new Label(130, 50, _textColor, Fonts.OpenSansSemiBold13) {LineSpacing = 4.1f};
            var labelMemoryDisckInfo = new Label(380, 50, _textColor, Fonts.OpenSansSemiBold13) {LineSpacing = 4.1f};
            // GetFreeSpace runs outside the try. The _resource reads run inside it, so if any of
            // them throws, the exception is logged as a warning and the value labels keep whatever
            // text was set before the failure.
            var freeSpace = GetFreeSpace();
            try {
                labelCpuTemperHDInfo.SetText($"{_resource.TemperatureCPU}\n{_resource.TemperatureHD}\n{_resource.LoadProccessor} %");
                labelMemoryDisckInfo.SetText($"{_resource.FreeMemory} Мб\n{_resource.UsedMemory} Мб\n{freeSpace}");
            } catch (Exception ex) {
                Logs.AppError.Warning(ex.ToString());
            }

            panel4_1.Controls.Add(imageHD1);
            panel4_1.Controls.Add(imageHD2);
            panel4_1.Controls.Add(imageProc1);
            panel4_1.Controls.Add(imageProc2);
            panel4_1.Controls.Add(imageLevelTemper1);
            panel4_1.Controls.Add(imageLevelTemper2);
            panel4_1.Controls.Add(imageTemper1);
            panel4_1.Controls.Add(imageTemper2);
            panel4_1.Controls.Add(imageMem1);
            panel4_1.Controls.Add(imageMem2);
            panel4_1.Controls.Add(labelCpuTemperHD);
            panel4_1.Controls.Add(labelMemoryDisck);
            panel4_1.Controls.Add(labelCpuTemperHDInfo);
            panel4_1.Controls.Add(labelMemoryDisckInfo);

            // Stops the timer from a previous build before replacing the field, so the old handler
            // no longer updates a label from a discarded panel. The first tick comes after 3000
            // ms; the handler then switches the interval to 10000 ms for every later tick.
            if (_timer != null) _timer.Stop();
            _timer = new Timer(3000);
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so this SetText runs off
            // the thread that built the controls. Exceptions are caught and logged so that a
            // failing tick does not escape the handler.
            _timer.Elapsed += (sender, e) => {
                try {
                    _timer.Interval = 10000;
                    labelStateConnectionValue.SetText(SupportConnection.State == ConnectionStates.Connected ? "    Є" : "    НЕМАЄ");
                } catch (Exception ex) {
                    Logs.AppError.Warning("Timer exception {0}", ex.ToString());
                }
            };
            _timer.Start();
            _controls.Add(panel1);
        }

        /// <summary>
        /// Passes the monitoring result through unchanged, except that its error text is replaced
        /// by the localized word for "unknown" so the label never shows the raw error.
        /// </summary>
        private string GetFreeSpace() {
            var res = Provider.Hardware.Monitoring.GettingHardwareInfo.Instance.GetFreeSpace();
            if (res == "Ошибка получения данных") return "невідомо";
            return res;
        }

        /// <summary>
        /// Builds the encashment tab. It resets Commons.IncassFromBilling, records tab index 1 and
        /// clears only _controls; unlike TabInfo it leaves _authControls as they are. _panel1 is
        /// stored in a field, unlike the local panels of the information tab.
        /// </summary>
        private void TabEncashment() {
            Commons.IncassFromBilling = null;
            _selectedIndexTab = 1; // запоминаем номер вкладки.
            _controls.Clear();


            var caption = new Label(10, 340, Color.White, Fonts.OpenSansBold18);
            caption.SetText("ДАТИ ІНКАСАЦІЙ");
            caption.Angle = 270;
            _panel1 = new Panel(30, 130, 1220, 450, PanelType.Shadow) {Color = new Color(0, 0, 0, 40), WithShadow = true};
            _panel1.Controls.Add(caption);
            caption = new Label(630, 380, Color.White, Fonts.OpenSansBold18);
            caption.SetText("РЕЗУЛЬТАТ ІНКАСАЦІЇ");
            caption.Angle = 270;
            _panel1.Controls.Add(caption);
            var panel4 = new Panel(60, 20, 530, 410, PanelType.Shadow) {Color = new Color(0, 0, 0, 40)};
            var listBox = new ListBoxUniversal(20, 0, 490, 410, 41) {BackColor = Color.Transparent, SeparatorColor = _titleColor * 0.4f};
            // The selection handler is attached before UpdateEcashmentList fills the list box with
            // entries.
            listBox.IndexOnChanged += ListBoxIncassations_OnCnahgeSelectedItem;
            panel4.Controls.Add(listBox);

            _panel1.Controls.Add(panel4);

            UpdateEcashmentList(listBox);

            _controls.Add(_panel1);

            var buttonPrint = new ButtonZoomable(20, 20, 230, 110, ButtonZoomableRadius.Radius15) {
                Name = "Печать инкасс",
                HoldTimeBeforeNext = true,
                Font = Fonts.OpenSansBold19,
                UsualTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.Small),
                UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.Small),
                Unit = "Administrator",
            };
            buttonPrint.OnClickAsync += Print;
            buttonPrint.SetText("ДРУК");
            buttonPrint.WithShadow = true;

            // The arrow is turned 90 degrees and placed as a child of the send button. Its colour
            // is tied to the button's accent text colour below.
            var imageArrow = SharedElements.Arrow;
            imageArrow.SetPosition(258, 30);
            imageArrow.Angle = 90;
            _buttonSendIncass = new ButtonZoomable(930, 860, 320, 90, ButtonZoomableRadius.Radius20) {
                Unit = "Administrator",
                Name = "Отправить инкасс",
                Font = Fonts.OpenSansBold19
            };
            // The button is disabled while TrySendIncassation and, if it succeeds, SendEncashment
            // run. This keeps a second press from starting another send meanwhile. The button is
            // enabled again at the end whether or not the send happened.
            _buttonSendIncass.OnClickAsync += control => {
                _buttonSendIncass.Enabled = false;
                if (TrySendIncassation()) {
                    _buttonSendIncass.Enabled = false;
                    SendEncashment(listBox);
                    _buttonSendIncass.Enabled = true;
                }

                _buttonSendIncass.Enabled = true;
            };
            _buttonSendIncass.SetSecondaryText("поточну інкасацію");
            _buttonSendIncass.Controls.Add(imageArrow);
            _buttonSendIncass.UsualTextColor = imageArrow.Color = Theme.Instance.GetUsualButtonText(ButtonPurpose.SmallAccent);
            _buttonSendIncass.UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.SmallAccent);
            _buttonSendIncass.SetText("ВІДПРАВИТИ");
            _buttonSendIncass.HoldTimeBeforeNext = true;

            var buttonAdditionalFunction = new ButtonZoomable(270, 20, 400, 110, ButtonZoomableRadius.Radius15) {
                Unit = "Administrator",
                Name = "RepairIncass",
                Font = Fonts.OpenSansBold19,
                UsualTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.SmallAccent),
                UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.SmallAccent),
            };
            buttonAdditionalFunction.OnClickAsync += ToAdditionalFunction;
            buttonAdditionalFunction.SetText("ДОДАТКОВІ МОЖЛИВОСТІ");

            buttonAdditionalFunction.WithShadow = true;
            // The messages button appears only when _messages is non-null and non-empty. In that
            // case ShowMessage also runs at once, so the messages pop up as soon as the tab opens,
            // and the button lets them be shown again.
            if (_messages != null && _messages.Length > 0) {
                var buttonMessage = new ButtonZoomable(480, 860, 320, 90, ButtonZoomableRadius.Radius20) {
                    Unit = "Admin",
                    Name = "Show _messages",
                    UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.Support),
                    UsualTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.Support),
                    Font = Fonts.OpenSansBold18
                };
                buttonMessage.SetText("ПОКАЗАТИ\nПОВІДОМЛЕННЯ");
                buttonMessage.OnClickAsync += control => {
                    ShowMessage();
                };
                _controls.Add(buttonMessage);
                ShowMessage();
            }


            // Print and additional-functions buttons sit inside panel2. The send button is added
            // directly to _controls at screen coordinates.
            var panel2 = new Panel(30, 640, 690, 150, PanelType.Shadow) {Color = new Color(0, 0, 0, 40), WithShadow = true};
            panel2.Controls.Add(buttonPrint);
            panel2.Controls.Add(buttonAdditionalFunction);
            _controls.Add(panel2);
            _controls.Add(_buttonSendIncass);
        }

        /// <summary>
        /// Shows each message in turn as a modal box with a single "read" button, on a Task so the
        /// calling thread is not held up. The worker thread is named after the caller plus a
        /// suffix. The 500 ms sleep spaces out successive modals. Any exception in the loop is
        /// logged as a warning and ends the loop.
        /// </summary>
        void ShowMessage() {
            var nameT = Thread.CurrentThread.Name;
            Task.Run(() => {
                try {
                    Thread.CurrentThread.SetName(nameT + "/t_88");
                    for (byte i = 0; i < _messages.Length; i++) {
                        // The callback must capture a copy of the loop counter: the counter itself
                        // keeps changing after the callback is created, and it would no longer
                        // point to the message that was shown.
                        var current = i;
                        MessageBox.ShowModal(SharedElements.MessageBoxTitle, _messages[i].Text + Environment.NewLine + Environment.NewLine + _messages[i].Time, new[] {"ПРОЧИТАНО"}, (index) => {
                            // An Id of 0 marks a message as already deleted. Showing the messages
                            // again through the button therefore does not call DeleteMessage twice
                            // for the same Id.
                            if (_messages[current].Id != 0) {
                                DeleteMessage(_messages[current].Id);
                                _messages[current].Id = 0;
                            }
                        }, 0);
                        Thread.Sleep(500);
                    }
                } catch (Exception ex) {
                    Logs.AppError.Warning(ex.ToString());
                }
            });
        }
    }
}
