/*
 * Builds two admin views: the encashment summary and the payments tab. FillIncass reads an
 * Incassation's nominals and writes banknotes, then coins with a positive count, into parallel
 * newline-joined columns. It lays those columns out in panels on _panel1; the layout depends on
 * whether any coins exist. TabPayments builds a list of the last sixteen days, a payments list,
 * four filter buttons and a print button, then loads today's payments. Picking a day or filter
 * refills _listBox1 through the shared _selectedPaymentFilter index, and picking a payment builds
 * its receipt locally via ChequeCreator or fetches it from the server. FillCheque turns the
 * receipt text into a label list, and the swap onto _cheque waits in _actionChangeCheque.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Terminal.Entities;
using Terminal.Mediator;
using Terminal.Providers;
using Terminal.Providers.Hardware.Printer;
using Terminal.Providers.Network;
using Terminal.Providers.Processing.Galmevo;
using Terminal.Providers.Storage;
using Terminal.Service.Loging;
using Terminal.Service.Settings;
using XNA.Controls;
using XNA.Themes;

namespace Terminal.Payment.UI
{
    internal partial class Administrator : Screen
    {
        /// <summary>
        /// Creates new column and total labels on every call and picks one of two layouts, a plain
        /// two-column panel for notes only or a three-column list when coins are present, through
        /// the _onlyNotes flag set below.
        /// </summary>
        private void FillIncass(Entities.Incassation incassation)
        {
            _labelMoneyType = new Label(40, 10, _textColor, Fonts.OpenSans16);
            _labelIncassBanknotes = new Label(110, 10, _textColor, Fonts.OpenSans16);
            _labelIncassValue = new Label(360, 10, _textColor, Fonts.OpenSans16);
            _labelTotalEncashment = new Label(150, 11, _textColor, Fonts.OpenSansBold14);

            // Removing index 3 three times drops the 4th, 5th and 6th controls, because each
            // removal shifts the next one down. These are the three controls this method appends
            // at its end (body, total panel, header), so when _panel1 starts with three other
            // controls a repeated call replaces its panels instead of stacking new ones.
            if (_panel1.Controls.Count == 6)
            {
                _panel1.Controls.RemoveAt(3);
                _panel1.Controls.RemoveAt(3);
                _panel1.Controls.RemoveAt(3);
            }
            // The three builders are parallel columns: nominal, count and money type. Each
            // denomination appends exactly one line to each builder in use, so line i of every
            // column describes the same nominal.
            var bStrBuild = new StringBuilder(100);
            var vStrBuild = new StringBuilder(100);
            var mStrBuild = new StringBuilder(1000);

            // Banknotes are kept even when their Count is zero, but coins only with Count > 0;
            // both are sorted by ascending nominal, banknotes first.
            IEnumerable<Entities.Incassation.MoneyNominalForEncashment> banknotes =
                incassation.Nominals.Where(x => x.Type == MoneyType.Банкнота).OrderBy(x => x.Nominal);
            Entities.Incassation.MoneyNominalForEncashment[] monetas = incassation.Nominals.Where(x => x.Type == MoneyType.Монета && x.Count > 0).OrderBy(x => x.Nominal).ToArray();
            // True when no coin has a positive count, for example a box holding only banknotes. In
            // that case the type column stays empty and the simpler layout is used.
            _onlyNotes = !monetas.Any();

            foreach (Incassation.MoneyNominalForEncashment bnot in banknotes)
            {
                bStrBuild.Append(bnot.Nominal).Append("\n");
                vStrBuild.Append(bnot.Count).Append("\n");

                // The type column ("банкнота"/"монета") is only shown in the mixed layout, so it
                // is filled only when coins exist.
                if (!_onlyNotes)
                    mStrBuild.Append("банкнота").Append("\n");
            }

            if (!_onlyNotes)
            {
                foreach (Incassation.MoneyNominalForEncashment money in monetas)
                {
                    bStrBuild.Append(money.Nominal).Append("\n");
                    vStrBuild.Append(money.Count).Append("\n");
                    mStrBuild.Append("монета").Append("\n");
                }
                // Drops the trailing newline so splitting the text later gives exactly one element
                // per denomination, with no empty last row.
                mStrBuild.Remove(mStrBuild.Length - 1, 1);

            }
            // Trims the trailing newline from the count and nominal columns. This needs at least
            // one entry: with no banknotes and no counted coins both builders are empty, Length -
            // 1 is -1, and Remove throws ArgumentOutOfRangeException.
            vStrBuild.Remove(vStrBuild.Length - 1, 1);
            bStrBuild.Remove(bStrBuild.Length - 1, 1);
            _labelIncassBanknotes.SetText(bStrBuild.ToString());
            _labelIncassValue.SetText(vStrBuild.ToString());
            // Short counts get extra trailing spaces so the amount after them lines up: "7"
            // becomes "7" plus four spaces and "42" becomes "42" plus two, while three or more
            // digits are left as they are.
            var totalCount = incassation.GetTotalCountNotes().ToString();
            if (totalCount.Length == 2)
                totalCount += "  ";
            else if (totalCount.Length == 1)
                totalCount += "    ";
            else if (totalCount.Length == 0)
                totalCount += "      ";
            // The banknote amount uses the invariant culture's number format, while the coin and
            // overall amounts below go through ToCurrencyString.
            var totalAmount = incassation.GetTotalAmountNotes().ToString(CultureInfo.InvariantCulture);
            if (!_onlyNotes)
            {
                // The mixed layout shows three totals (banknotes, coins and all money), each with
                // its own count and amount.
                var totalCountWithCoins = incassation.GetTotalCount().ToString();
                var totalAmountWithCoins = incassation.GetTotalAmount().ToCurrencyString();
                var totalCountCoins = incassation.GetTotalCountCoins().ToString();
                if (totalCount.Length == 2)
                    totalCount += "  ";
                else if (totalCount.Length == 1)
                    totalCount += "    ";
                else if (totalCount.Length == 0)
                    totalCount += "      ";
                var totalAmountCoins = incassation.GetTotalAmountCoins().ToCurrencyString();
                // Builds three rows, each a count padded right to 49 characters followed by its
                // amount. "\n".PadRight(2) is a newline plus one space, so rows two and three
                // start with the same single space as row one and their columns line up.
                var resultText = string.Concat(new[]
                {
                    " " + totalCount.PadRight(49) + totalAmount,
                    "\n".PadRight(2) + totalCountCoins.PadRight(49) + totalAmountCoins,
                    "\n".PadRight(2) + totalCountWithCoins.PadRight(49) + totalAmountWithCoins
                });
                _labelTotalEncashment.SetText(resultText);
                _labelMoneyType.SetText(mStrBuild.ToString());
            }
            else
                _labelTotalEncashment.SetText("    " + (totalCount) + "                                       " +
                                              totalAmount);

            if (!_onlyNotes)
            {
                _labelIncassBanknotes.SetPosition(250, 10);
                _labelIncassValue.SetPosition(420, 10);
            }

            // The header panel sits at x 679 and is 520 wide, the same column as the body and
            // total panels below, so all three stack into one block.
            var panelHeader = new Panel(679, 20, 520, 40, PanelType.Simple, ButtonZoomableRadius.full);
            panelHeader.Color = new Color(0, 0, 0, 100);
            var labelHeader = new Label(60, 7, _titleColor, Fonts.OpenSans14);
            // Blank lines inside the header text push the "БАНКНОТ:" and "СУМА:" captions down the
            // screen so they sit beside the total panel's rows. Moving the body or total panels
            // vertically would also need a change in the number of newlines here.
            if (_onlyNotes)
                labelHeader.SetText("НАЙМЕНУВАННЯ                       КІЛЬКІСТЬ\n\n\n\n\n\n\n\n\n\n\n\n\n\nБАНКНОТ:" +
                                "                                   СУМА:");
            else
            {
                // Column headings are padded to the column positions. The twelve newlines are
                // followed by three caption lines, one for each row of the three-row totals text.
                var headerText = "ТИП".PadRight(16) + "НАЙМЕНУВАННЯ".PadRight(23) +
                                 "КІЛЬКІСТЬ\n\n\n\n\n\n\n\n\n\n\n\n" +
                                 "БАНКНОТ:".PadRight(43) + "СУМА:\n" +
                                 "МОНЕТ:".PadRight(45) + "СУМА:\n" +
                                 "ВСЬОГО:".PadRight(45) + "СУМА:";
                labelHeader.SetText(headerText);
            }

            panelHeader.Controls.Add(labelHeader);
            Panel panelTotal;
            if (_onlyNotes)
            {
                // Notes-only body: one fixed panel holding the nominal and count column labels at
                // the x positions given when they were created (110 and 360).
                var panelCenter = new Panel(679, 60, 520, 320, PanelType.NoSimple, ButtonZoomableRadius.full);
                panelCenter.Color = new Color(0, 0, 0, 40);
                panelCenter.Controls.Add(_labelIncassBanknotes);
                panelCenter.Controls.Add(_labelIncassValue);
                _panel1.Controls.Add(panelCenter);
                panelTotal = new Panel(679, 380, 520, 50, PanelType.Right, ButtonZoomableRadius.full);
            }
            else
            {
                // Mixed layout: the total panel is 100 high to fit three rows and starts at y 330,
                // directly below the 270-high list that starts at y 60.
                panelTotal = new Panel(679, 330, 520, 100, PanelType.Right, ButtonZoomableRadius.full);
                _labelMoneyType.SetPosition(60, 0);
                _labelIncassBanknotes.SetPosition(220, 0);
                _labelIncassValue.SetPosition(400, 0);
                // The row count is taken from the type column. The nominal and count columns have
                // the same number of lines, because each denomination added one line to all three
                // builders.
                var countLines = _labelMoneyType.GetTextValue().Split('\n').Length;
                // Each row is a 30-high panel with its own three labels, so the list can scroll
                // when there are more denominations than fit in 270 pixels.
                var list = new ListBoxUniversal(679, 60, 520, 270, 30);
                list.BackColor = new Color(0, 0, 0, 40);
                list.Selectable = false;
                list.SeparatorColor = _titleColor * 0.4f;
                var moneyTypes = _labelMoneyType.GetTextValue().Split('\n');
                var nominals = _labelIncassBanknotes.GetTextValue().Split('\n');
                var count = _labelIncassValue.GetTextValue().Split('\n');
                for (byte i = 0; i < countLines; i++)
                {
                    var panelLine = new Panel(0, 0, 500, 30, PanelType.NoSimple, ButtonZoomableRadius.full);
                    panelLine.Color = Color.Transparent;
                    var moneyType = new Label(50, 0, _textColor, Fonts.OpenSans16);
                    moneyType.SetText(moneyTypes[i]);
                    var nominal = new Label(220, 0, _textColor, Fonts.OpenSans16);
                    nominal.SetText(nominals[i]);
                    var countNotes = new Label(400, 0, _textColor, Fonts.OpenSans16);
                    countNotes.SetText(count[i]);
                    panelLine.Controls.Add(moneyType);
                    panelLine.Controls.Add(nominal);
                    panelLine.Controls.Add(countNotes);
                    list.Add(panelLine);
                }
                _panel1.Controls.Add(list);
            }
            // These three final additions (body, then total, then header) are the controls the
            // six-count check at the top removes on the next call.
            panelTotal.Color = new Color(0, 0, 0, 100);
            panelTotal.Controls.Add(_labelTotalEncashment);
            _panel1.Controls.Add(panelTotal);
            _panel1.Controls.Add(panelHeader);
        }

        /// <summary>
        /// Resets to filter 0 ("Paid"), which matches that button being created disabled below. It
        /// also creates empty receipt lists at the same bounds FillCheque uses, so no old receipt
        /// stays visible.
        /// </summary>
        private void TabPayments()
        {
            _selectedIndexTab = 2;
            _selectedPaymentFilter = 0;

            _cheque = new ListBoxUniversal(853, 130, 400, 666, 18);
            _cheque.BackColor = Color.Transparent;
            _cheque.SeparatorColor = Color.Transparent;
            _cheque.Selectable = false;

            _backGroundCheque = new ListBoxUniversal(853, 130, 400, 666, 18);
            _backGroundCheque.BackColor = Color.Transparent;
            _backGroundCheque.SeparatorColor = Color.Transparent;
            _backGroundCheque.Selectable = false;

            // The tab's previous controls are discarded; four containers are added back at the end
            // of this method.
            _controls.Clear();

            var panelDays = new Panel(30, 130, 800, 300, PanelType.Left, ButtonZoomableRadius.full);
            panelDays.Color = new Color(0, 0, 0, 40);
            panelDays.WithShadow = true;
            var labelDaysLeft = new Label(10, 200, _textColor, Fonts.OpenSansBold18);
            labelDaysLeft.Angle = 270.0f;
            labelDaysLeft.SetText("      ДНІ" + "\n\n\n\n\nПЛАТЕЖІ");
            panelDays.Controls.Add(labelDaysLeft);

            var panelDaysRegion = new Panel(60, 20, 90, 260, PanelType.Left, ButtonZoomableRadius.full);
            panelDaysRegion.Color = new Color(0, 0, 0, 40);
            var listBoxDays = new ListBoxUniversal(15, 0, 60, 260, 52);
            listBoxDays.BackColor = Color.Transparent;
            listBoxDays.SeparatorColor = _titleColor * 0.4f;
            // The handler is attached before the days are added and before the selection is set,
            // so selecting today below goes through the same path as a user tap.
            listBoxDays.IndexOnChanged += ListBoxDays_OnCnahgeSelectedIndex;
            // Adds sixteen entries, from 15 days ago down to today, so the last item is today.
            // Each label shows only the day of the month, and its Tag holds the negative day
            // offset that the day handler passes to AddDays; e.g. the first item has Tag -15.
            for (var i = 15; i >= 0; i--)
            {
                var label = new Label(10, 10, _textColor, Fonts.OpenSans16);
                label.SetText(DateTime.Now.AddDays(-i).Day.ToString());
                label.Tag = -i;
                listBoxDays.Add(label);
            }

            panelDaysRegion.Controls.Add(listBoxDays);
            panelDays.Controls.Add(panelDaysRegion);

            var panelPaymentsRegion = new Panel(220, 20, 561, 260, PanelType.Left, ButtonZoomableRadius.full);
            panelPaymentsRegion.Color = new Color(0, 0, 0, 40);
            _listBox1 = new ListBoxUniversal(15, 0, 531, 260, 52);
            _listBox1.BackColor = Color.Transparent;
            _listBox1.SeparatorColor = _titleColor * 0.4f;
            _listBox1.IndexOnChanged += ListBoxPayments_OnCnahgeSelectedIndex;
            // Selects the last entry (today). _listBox1 is assigned just above because
            // ListBoxDays_OnCnahgeSelectedIndex clears and refills it.
            listBoxDays.SelectedIndex = listBoxDays.Items.Count - 1;

            panelPaymentsRegion.Controls.Add(_listBox1);
            panelDays.Controls.Add(panelPaymentsRegion);

            var panelFilterPayments = new Panel(30, 490, 525, 305, PanelType.Left, ButtonZoomableRadius.full);
            panelFilterPayments.Color = new Color(0, 0, 0, 40);
            panelFilterPayments.WithShadow = true;
            // Array positions 0 to 3 match the filter index FilterPayments assigns for each button
            // Name. FilterPayments uses that index to re-enable the previously chosen button, so
            // the order and the Names must stay in step.
            _butFilterPayments = new ButtonZoomable[4];
            _butFilterPayments[0] = new ButtonZoomable(20, 20, 232, 127, ButtonZoomableRadius.Double);
            _butFilterPayments[0].Name = "Paid";
            _butFilterPayments[0].SetText("ПРОВЕДЕНІ");
            _butFilterPayments[0].Enabled = false;
            _butFilterPayments[1] = new ButtonZoomable(271, 20, 232, 127, ButtonZoomableRadius.Double);
            _butFilterPayments[1].Name = "Empty";
            _butFilterPayments[1].SetText("ПОРОЖНІ");
            _butFilterPayments[2] = new ButtonZoomable(20, 166, 232, 127, ButtonZoomableRadius.Double);
            _butFilterPayments[2].Name = "Queue";
            _butFilterPayments[2].SetText("В ЧЕРЗІ");
            _butFilterPayments[3] = new ButtonZoomable(271, 166, 232, 127, ButtonZoomableRadius.Double);
            _butFilterPayments[3].Name = "Basket";
            _butFilterPayments[3].SetText("З КОШИКА");
            for (byte i = 0; i < _butFilterPayments.Length; i++)
            {
                _butFilterPayments[i].Unit = "AdminTabPayFilter";
                _butFilterPayments[i].Font = Fonts.OpenSansBold18;
                _butFilterPayments[i].UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.Print);
                _butFilterPayments[i].UsualTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.Print);
                _butFilterPayments[i].OnClickSync += FilterPayments;
                panelFilterPayments.Controls.Add(_butFilterPayments[i]);
            }

            var panelChequeRegion = new Panel(850, 130, 400, 666, PanelType.Left, ButtonZoomableRadius.small);

            var arrow = SharedElements.Arrow;
            arrow.SetPosition(258, 30);
            arrow.Angle = 90.0f;
            // Print button; its click runs Print, which is wired here.
            var buttonPrint = new ButtonZoomable(930, 860, 320, 90, ButtonZoomableRadius.xLarge);
            buttonPrint.Name = "Печать чека";
            buttonPrint.OnClickSync += Print;
            buttonPrint.HoldTimeBeforeNext = true;
            buttonPrint.Font = Fonts.OpenSansSemiBold19;
            buttonPrint.Unit = "Administrator";
            buttonPrint.UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.Printa);
            buttonPrint.UsualTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.Printa);
            buttonPrint.SetText("ДРУК");
            buttonPrint.Controls.Add(arrow);

            // Loads today's payments and lists them with filter 0. This fills _payments for the
            // filter buttons, which filter only what is already loaded.
            _payments = TotalStorage.Instance.PaymentsData.LoadInDay(DateTime.Now);
            Logs.Main.Info("Извлечено за сегодня {0} платежей", _payments.Count());
            SelectFullPayments();

            _controls.Add(panelDays);
            _controls.Add(panelFilterPayments);
            _controls.Add(panelChequeRegion);
            _controls.Add(buttonPrint);
        }

        /// <summary>
        /// Turns receipt text into one label per line in a fresh list and makes it the background
        /// list at once. The visible _cheque is replaced only when _actionChangeCheque is invoked;
        /// that action nulls itself first, so the swap is applied once. FillCheque is also called
        /// from the Task.Run in GetChequeFromServer. An empty source still splits into one empty
        /// string, giving a single blank line.
        /// </summary>
        private void FillCheque(string source)
        {
            var list = source.Split('\n');
            var background = new ListBoxUniversal(853, 130, 400, 666, 18);
            background.BackColor = Color.Transparent;
            background.SeparatorColor = Color.Transparent;
            background.Selectable = false;
            _backGroundCheque = background;
            for (ushort count = 0; count < list.Length; count++)
            {
                var incomeText = list.Length > count ? list[count] : string.Empty;
                var label = new Label(0, -1, Color.Black, Fonts.OpenSans10);
                label.SetText(incomeText);
                background.Add(label);
            }
            _actionChangeCheque = () =>
            {
                _actionChangeCheque = null;
                _cheque = background;
            };
        }

        /// <summary>
        /// Reloads payments from storage for today plus the tapped label's Tag offset, e.g. Tag -3
        /// loads the day three days ago. It then applies the same filter the matching Select*
        /// method uses for the current _selectedPaymentFilter.
        /// </summary>
        private void ListBoxDays_OnCnahgeSelectedIndex(object sender, int index)
        {
            _listBox1.Clear();
            _payments = TotalStorage.Instance.PaymentsData.LoadInDay(
                DateTime.Now.AddDays((int)((sender as Label).Tag)));
            IEnumerable<Entities.Payment> selectorPayments;
            // Index 0 is non-empty ungrouped payments, 1 is empty ungrouped payments excluding
            // ItemId 1080, 2 is payments in either transaction status regardless of group, and 3
            // is any grouped (basket) payment.
            if (_selectedPaymentFilter == 0)
                selectorPayments = _payments.Where(x => x.Status != PaymentStatus.Empty && x.GroupId == 0);
            else if (_selectedPaymentFilter == 1)
                selectorPayments = _payments.Where(x => x.Status == PaymentStatus.Empty && x.ItemId != 1080 && x.GroupId == 0);
            else if (_selectedPaymentFilter == 2)
                selectorPayments = _payments.Where(x => x.Status == PaymentStatus.TransactionReadyToPay || x.Status == PaymentStatus.TransactionHaveMoney);
            else
                selectorPayments = _payments.Where(x => x.GroupId != 0);

            // Only payments with at least one additional ident are listed. Each row shows
            // "cheque/first ident", and its Tag keeps the cheque string used to find the payment
            // when it is selected.
            foreach (Entities.Payment selectorPayment in selectorPayments)
            {
                if (selectorPayment.AdditionalIdents.Count > 0)
                {
                    var label = new Label(0, 10, _textColor, Fonts.OpenSans16);
                    label.SetText(selectorPayment.Cheque + "/" + selectorPayment.AdditionalIdents[0]);
                    label.Tag = selectorPayment.Cheque;
                    _listBox1.Add(label);
                }
            }
        }

        private void ListBoxPayments_OnCnahgeSelectedIndex(object sender, int index)
        {
            // Clears any receipt fetched from the server earlier so it does not stay attached to
            // the new selection.
            _remoteCheque = null;
            _parkingTicket = null;
            // Looks the payment up by the cheque string kept in the selected label's Tag. If none
            // matches, nothing is shown. If more than one payment in _payments has the same
            // Cheque, SingleOrDefault throws InvalidOperationException.
            var payment = _payments.SingleOrDefault(x => x.Cheque == (_listBox1.SelectedItem as Label).Tag.ToString());
            string chequeAddition = null;
            if (payment != null)
            {
                if (payment.PaymentsBundle == null)
                {
                    // When the item is found, the receipt is built locally; when it is not, the
                    // receipt is fetched from the server. With a known item and ChequesCount 0,
                    // an empty receipt is shown.
                    var item = ApplicationConfig.Instance.Dictionaries.GetItem(payment.ItemId);
                    if (item != null)
                    {
                        if (item.ChequesCount != 0)
                        {
                            // For a grouped payment, a POS stored on its group replaces the
                            // payment's own POS before the receipt is built. If the group record
                            // is missing, ObjectNotFoundException is caught and the payment keeps
                            // its POS.
                            if (payment.GroupId != 0)
                            {
                                try
                                {
                                    var group = TotalStorage.Instance.PaymentsGroupData.Load(payment.GroupId);
                                    if (group.POS != null)
                                        payment.POS = group.POS;
                                }
                                catch (ObjectNotFoundException)
                                {
                                    //остаетс прежний phaym.POS
                                }
                            }
                            var wish = string.Empty;
                            // Builds the receipt in the "UA" language; wish is passed by reference
                            // starting empty.
                            var cheque = ChequeCreator.Instance.CreateChequeOrdinary(payment, ref wish, "UA", out chequeAddition);
                            FillCheque(Commons.FormatCheque(cheque.Text));
                        }
                        else
                            FillCheque(string.Empty);
                    }
                    else
                        GetChequeFromServer(payment.Cheque);
                }
                else
                {
                    // Bundled payment: the row's Tag is matched against the ChequeId of the
                    // payments inside the bundle. FirstOrDefault gives null when none matches.
                    var checkId = (string)(((Label)_listBox1.Items[index]).Tag);
                    var innerPayment = payment.PaymentsBundle.Payments.FirstOrDefault(x => x.ChequeId == checkId);
                    var item = ApplicationConfig.Instance.Dictionaries.GetItem(payment.ItemId);
                    if (item != null)
                    {
                        if (item.ChequesCount > 0)
                        {
                            switch (_selectedPaymentFilter)
                            {
                                case 0:
                                case 2:
                                    if (payment.PaymentsBundle.POS != null)
                                    {
                                        if (payment.PaymentsBundle.POS.ContainsKey("TransactionCode"))
                                        {
                                        }
                                        if (payment.PaymentsBundle.POS.ContainsKey("TransactionApproval"))
                                        {
                                        }
                                    };
                                    break;
                                case 3:
                                    if (payment.GroupId != 0)
                                    {
                                        try
                                        {
                                            var group = TotalStorage.Instance.PaymentsGroupData.Load(payment.GroupId);
                                            if (group.POS != null)
                                            {
                                                if (group.POS.ContainsKey("TransactionCode"))
                                                {
                                                }
                                                if (group.POS.ContainsKey("TransactionApproval"))
                                                {
                                                }
                                            }
                                        }
                                        catch (ObjectNotFoundException)
                                        {
                                        }
                                    }
                                    break;
                            }
                            // The basket receipt is built from the inner payment. The payer ident,
                            // confirm code and creation time come from the outer payment, which
                            // holds them for the whole basket.
                            var wish = string.Empty;
                            var cheque = ChequeCreator.Instance.CreateChequeForBasket(
                                innerPayment,
                                new PaymentsInBasket(321)
                                {
                                    PayerIdent = payment.PayerIdent,
                                    ConfirmCode =  payment.ConfirmCode
                                },
                                payment.Created,
                                ref wish,
                                "UA",
                                out chequeAddition);
                            FillCheque(Commons.FormatCheque(cheque.Text));
                        }
                        else
                            FillCheque(string.Empty);
                    }
                    else
                        GetChequeFromServer(innerPayment.ChequeId);
                }
            }
        }

        /// <summary>
        /// Returns at once and does the request on a pool thread. The caller's thread name is
        /// captured first so the worker can be named after it with a suffix, which makes its log
        /// lines traceable to the screen thread.
        /// </summary>
        private void GetChequeFromServer(string checkId)
        {
            var threadName = Thread.CurrentThread.Name;
            Task.Run(() =>
            {
                try
                {
                    Preloader.Instance.Show("Отримання квитанції з сервера");
                    Thread.CurrentThread.SetName(threadName + "/t_89");
                    // The server is asked for the receipt by this point's Id and the cheque id.
                    var responce = new BillingProtocol().GetRemoteCheque(ApplicationConfig.Instance.Point.Id.ToString(),
                        checkId);
                    // A null response or an IncorrectParameters result is turned into an exception
                    // so it takes the same error path as a network failure: fields cleared and a
                    // message box with the text looked up for the current language.
                    if ((responce == null) || (responce.Result == ResultCode.IncorrectParameters))
                    {
                        throw new Exception("Не вдалось отримати квитанцію з сервера.".GetTextForKeyAndCurrentLang());
                    }
                    // Keeps the server receipt and parking ticket in fields.
                    // ListBoxPayments_OnCnahgeSelectedIndex resets both whenever another payment
                    // is chosen.
                    _remoteCheque = responce.Cheque;
                    _parkingTicket = responce.ParkingTicket;
                    var chequeText = Commons.FormatCheque(_remoteCheque);
                    FillCheque(chequeText);
                }
                catch (Exception ex)
                {
                    Preloader.Instance.Close();
                    _remoteCheque = null;
                    _parkingTicket = null;
                    MessageBox.Show(SharedElements.MessageBoxTitle, "Виникла помилка:\n{0}", arguments: ex.Message);
                }
                finally
                {
                    // The preloader is closed in finally, so it is dismissed on success as well as
                    // after an error.
                    Preloader.Instance.Close();
                }
            });
        }

        /// <summary>
        /// Re-enables the previously chosen button by its index and disables the tapped one, so
        /// exactly one filter appears selected. The list is refiltered from the day already loaded
        /// in _payments, without going back to storage.
        /// </summary>
        private void FilterPayments(Control control)
        {
            _butFilterPayments[_selectedPaymentFilter].Enabled = true;
            control.Enabled = false;
            switch (control.Name)
            {
                case "Paid":
                    _selectedPaymentFilter = 0;
                    SelectFullPayments();
                    break;
                case "Empty":
                    _selectedPaymentFilter = 1;
                    SelectEmptyPayments();
                    break;
                case "Queue":
                    _selectedPaymentFilter = 2;
                    SelectReadyToPayPayments();
                    break;
                case "Basket":
                    _selectedPaymentFilter = 3;
                    SelectPaymentsFromBasket();
                    break;
            }
        }

        /// <summary>
        /// Filter 0: every ungrouped payment whose status is not Empty, listed only if it has an
        /// additional ident.
        /// </summary>
        private void SelectFullPayments()
        {
            var selectorPayments = _payments.Where(x => x.Status != PaymentStatus.Empty && x.GroupId == 0);
            _listBox1.Clear();
            foreach (var selectorPayment in selectorPayments)
            {
                if (selectorPayment.AdditionalIdents.Count > 0)
                {
                    var label = new Label(0, 10, _textColor, Fonts.OpenSans16);
                    label.SetText(selectorPayment.Cheque + "/" + selectorPayment.AdditionalIdents[0]);
                    label.Tag = selectorPayment.Cheque;
                    _listBox1.Add(label);
                }
            }
        }

        /// <summary>
        /// Filter 1: ungrouped payments with Empty status, excluding ItemId 1080. This must stay
        /// the same as branch 1 in the day handler.
        /// </summary>
        private void SelectEmptyPayments()
        {
            var selectorPayments = _payments.Where(x => x.Status == PaymentStatus.Empty && x.GroupId == 0 &&
                                                        x.ItemId != 1080);
            _listBox1.Clear();
            foreach (var selectorPayment in selectorPayments)
            {
                if (selectorPayment.AdditionalIdents.Count > 0)
                {
                    var label = new Label(0, 10, _textColor, Fonts.OpenSans16);
                    label.SetText(selectorPayment.Cheque + "/" + selectorPayment.AdditionalIdents[0]);
                    label.Tag = selectorPayment.Cheque;
                    _listBox1.Add(label);
                }
            }
        }

        /// <summary>
        /// "Queue": payments whose status is TransactionReadyToPay or TransactionHaveMoney.
        /// </summary>
        private void SelectReadyToPayPayments()
        {
            // Unlike filters 0 and 1, this one does not check GroupId, so basket payments in these
            // statuses are listed too.
            var selectorPayments = _payments.Where(x => x.Status == PaymentStatus.TransactionReadyToPay || x.Status == PaymentStatus.TransactionHaveMoney);
            _listBox1.Clear();
            foreach (var selectorPayment in selectorPayments)
            {
                if (selectorPayment.AdditionalIdents.Count > 0)
                {
                    var label = new Label(0, 10, _textColor, Fonts.OpenSans16);
                    label.SetText(selectorPayment.Cheque + "/" + selectorPayment.AdditionalIdents[0]);
                    label.Tag = selectorPayment.Cheque;
                    _listBox1.Add(label);
                }
            }
        }

        /// <summary>
        /// Filter 3: every payment belonging to a group, whatever its status. Selecting one of
        /// these in the payments list leads to the basket receipt path when its PaymentsBundle is
        /// set.
        /// </summary>
        private void SelectPaymentsFromBasket()
        {
            var selectorPayments = _payments.Where(x => x.GroupId != 0);
            _listBox1.Clear();
            foreach (var selectorPayment in selectorPayments)
            {
                if (selectorPayment.AdditionalIdents.Count > 0)
                {
                    var label = new Label(0, 10, _textColor, Fonts.OpenSans16);
                    label.SetText(selectorPayment.Cheque + "/" + selectorPayment.AdditionalIdents[0]);
                    label.Tag = selectorPayment.Cheque;
                    _listBox1.Add(label);
                }
            }
        }
    }
}
