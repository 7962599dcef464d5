/*
 * Drives the printing, options and technician-report tabs of the administrator screen. Print
 * reprints either a closed encashment or a payment cheque, depending on which tab is open and what
 * is selected. TabOptions and TabTechnicsActions rebuild the shared _controls list and record the
 * open tab in _selectedIndexTab, which is what Print later reads. Option buttons route through
 * OptionsButtonsClick by their Name, and theme buttons route through BgOnChangeSelected, which
 * swaps the theme.bin file in the work directory. The technician tab collects checked actions with
 * their comments and sends them to billing, queuing a retry task if the send fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Xna.Framework;
using Terminal.Engine;
using Terminal.Entities;
using Terminal.ManagerApplication;
using Terminal.Mediator;
using Terminal.Providers.Hardware.Printer;
using Terminal.Providers.Network;
using Terminal.Providers.Processing.Galmevo;
using Terminal.Providers.Security;
using Terminal.Providers.Storage;
using Terminal.Service.Loging;
using Terminal.Service.Settings;
using XNA.Controls;
using XNA.Themes;
using Terminal.Logic.LifeCycle;
using System.Diagnostics;

namespace Terminal.Payment.UI {
	internal partial class Administrator : Screen {

		/// <summary>
		/// Prints the item selected on the open tab. The printer is checked before and after an
		/// optional re-initialisation, so the rest of the method only runs while
		/// Equipment.Instance.Printer is set.
		/// </summary>
		private void Print(XNA.Controls.Control control) {
			if (Equipment.Instance.Printer == null) {
				return;
			}

			var status = Equipment.Instance.Printer.GetStatus();
			// An empty paper roll is not treated as a reason to re-initialise. Any other non-ready
			// status triggers a re-initialisation attempt, and its status is reported only if that
			// attempt fails.
			if (status != PrinterStatus.IsReady
				&& status != PrinterStatus.NoPaperRoll) {
				if (!Commons.InitPrinter())
					Commons.SendPrinterStatus(status, "при друкуванні");
			}

			if (Equipment.Instance.Printer == null) {
				return;
			}

			// On tab 1 a nonzero _selectedEncashmentId selects an encashment from _incassations.
			// An encashment still in the Current status is refused with a popup instead of being
			// printed.
			if (_selectedIndexTab == 1 && _selectedEncashmentId != 0L) {
				Logs.Printer.Info("Print incassation IncassGuid = {0}", _selectedEncashmentId);
				Incassation incass = _incassations.FirstOrDefault(x => x.Uid == _selectedEncashmentId);
				if (incass.Status == IncassationStatus.Current)
					Popup.Instance.Show("Не можна друкувати відкриту інкасацію");
				else {
					string strStatus = null;
					switch (incass.Status) {
						case IncassationStatus.Completed:
							strStatus = "проведена успішно";
							break;
						case IncassationStatus.Finished:
							strStatus = "готова до проведення";
							break;
						case IncassationStatus.Current:
							strStatus = "поточна";
							break;
					}
					// Prints the number of copies set in the encashment cheque count setting, with
					// the point address and current user. The status phrase comes from the switch
					// above.
					PrintIncass(incass, strStatus, ApplicationConfig.Instance.OtherSettings.EncashmentChequesCount,
						ApplicationConfig.Instance.Point.Address, _user, 0,
						0);
				}
			}
			if (_selectedIndexTab == 2) {
				if (_cheque != null) {
					if (_cheque.Items.Count > 0) {
						try {
							string wish;
							string fullChequeText;
							var sb = new StringBuilder();
							// A cheque text received from the server is printed as is. If a
							// parking ticket is also present, it is appended after a tear-off
							// separator line.
							if (!string.IsNullOrEmpty(_remoteCheque)) {
								sb.Append(_remoteCheque);
								if (!string.IsNullOrEmpty(_parkingTicket)) {
									sb.Append("\n\n---------лінія відриву----------\n\n");
									sb.Append(_parkingTicket);
								}
							} else {
								// Without a remote cheque, the text is rebuilt from the local
								// payment whose Cheque matches the Tag of the selected list item.
								var payment = _payments.SingleOrDefault(x => x.Cheque == _listBox1.SelectedItem.Tag.ToString());
								
								var item = ApplicationConfig.Instance.Dictionaries.GetItem(payment.ItemId);
								// Payments whose dictionary item is missing or has a cheque count
								// of zero are not reprinted; the method returns without touching
								// the printer.
								if (item == null || item.ChequesCount == 0)
									return;
								wish = string.Empty;

								if (ApplicationConfig.Instance.Dictionaries.GetItem(payment.ItemId) != null)
									fullChequeText = ChequeCreator.Instance.CreateChequeOrdinary(payment, ref wish, "UA", out string _).Text;
								else
									return;

								sb.Append(fullChequeText);

								// A receipt stored on the payment itself takes precedence.
								// Otherwise, for a payment in a group (nonzero GroupId), the
								// group's receipt is appended instead.
								if (payment.Receipt != null) {
									sb.Append("\n\n---------лінія відриву----------\n\n");
									sb.Append(payment.Receipt);
								}
								else if (payment.GroupId  != 0) {
									try {
										var group = TotalStorage.Instance.PaymentsGroupData.Load(payment.GroupId);
										if (group.Receipt != null) {
											sb.Append("\n\n---------лінія відриву----------\n\n");
											sb.Append(group.Receipt);
										}
									} catch (Exception ex) {
										Logs.AppError.Warning("Кошик з адмінки для паркувального талона не знайдено");
									}									
								}
							}

							var result = Equipment.Instance.Printer.PrintReceipt(new Cheque
							{
								Text = sb.ToString()
							});

							// The print result is reported through Commons first, and then a
							// message-queue event is chosen from the same status.
							Commons.SendPrinterStatus(result, "при друкуванні");
							switch(result) 
							{
								case PrinterStatus.NoPaperRoll:
									ClientMQ.Instance.Send(EventCreator.Hal, EventType.Error, "при друкуванні");
									break;
								case PrinterStatus.IsReady:
									ClientMQ.Instance.Send(EventCreator.Info, EventType.PrinterSuccess, null);
									break;
								default:
									// For any other status, its numeric value is passed through
									// unchanged as the event type.
									ClientMQ.Instance.Send(EventCreator.Hal, (EventType)result, null);
									break;
							}
						}
						catch (Exception e) {
							Logs.AppError.Warning(e.ToString());
						}
					}
				}
			}
		}

		
		/// <summary>
		/// Builds the options tab: a 1220×680 container holding four 525×300 panels in a two-by-two
		/// grid. Each panel's buttons set Unit to "AdminTab" and hand their click to
		/// OptionsButtonsClick or BgOnChangeSelected.
		/// </summary>
		private void TabOptions() {
			_selectedIndexTab = 3;
			_controls.Clear();
			var pan = new Panel(30, 130, 1220, 680, PanelType.Fon, ButtonZoomableRadius.R15)
			{
				WithShadow = true,
				Color = new Color(0, 0, 0, 40)
			};
			var upperLeftPan = new Panel(60, 25, 525, 300, PanelType.Fon, ButtonZoomableRadius.R15)
			{
				Color = new Color(0, 0, 0, 40),
				WithShadow = true
			};
			pan.Controls.Add(upperLeftPan);
			var lowerLeftPan = new Panel(60, 355, 525, 300, PanelType.Fon, ButtonZoomableRadius.R15)
			{
				Color = new Color(0, 0, 0, 40),
				WithShadow = true
			};
			pan.Controls.Add(lowerLeftPan);
			var upperRightPan = new Panel(669, 25, 525, 300, PanelType.Fon, ButtonZoomableRadius.R15)
			{
				Color = new Color(0, 0, 0, 40),
				WithShadow = true
			};
			pan.Controls.Add(upperRightPan);
			var lowerRightPan = new Panel(669, 355, 525, 300, PanelType.Fon, ButtonZoomableRadius.R15)
			{
				Color = new Color(0, 0, 0, 40),
				WithShadow = true
			};
			pan.Controls.Add(lowerRightPan);
			// Each label is rotated 270 degrees so its text runs vertically along the left edge of
			// a column. The run of spaces separates the captions for the upper and lower panels.
			var labelDelete = new Label(13, 585, _textColor, Fonts.OpenSansBold18)
			{
				Angle = 270
			};
			labelDelete.SetText("ВИДАЛЕННЯ                                 СИСТЕМА");
			pan.Controls.Add(labelDelete);
			var labelTheme = new Label(621, 545, _textColor, Fonts.OpenSansBold18);
			labelTheme.SetText(" ТЕМА                                          УТИЛІТИ");
			labelTheme.Angle = 270;
			pan.Controls.Add(labelTheme);
			var butConfig = new ButtonZoomable[3];
			// Three 135-wide buttons with 30-pixel gaps sit at x = 30, 195 and 360, so they fill
			// the 525-wide panel.
			for (byte i = 0; i < 3; i++) {
				butConfig[i] = new ButtonZoomable(30 + i * 165, 30, 135, 240);
				butConfig[i].UsualBackColor = butConfig[i].PressedBackColor = Color.DarkCyan;
				butConfig[i].Font = Fonts.OpenSansSemiBold12;
				butConfig[i].Unit = "AdminTab";
				butConfig[i].OnClickAsync += OptionsButtonsClick;
				upperLeftPan.Controls.Add(butConfig[i]);
			}
			// These Name values are the keys OptionsButtonsClick switches on, so any rename must
			// be made in both places.
			butConfig[0].Name = "StartConfig";
			butConfig[0].SetText("\n\n\n\nЗАПУСТИТИ\nКОНФІГУРАТОР");
			var imgConfig = new Image(42, 42, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconTools"));
			butConfig[0].Controls.Add(imgConfig);
			butConfig[1].Name = "Restart";
			butConfig[1].SetText("\n\n\n\nПЕРЕЗАПУСТ.\nПРОГРАМУ");
			var imgRestart = new Image(38, 42, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconRestart"));
			butConfig[1].Controls.Add(imgRestart);
			butConfig[2].Name = "Reboot";
			butConfig[2].SetText("\n\n\n\nПЕРЕЗАВАНТ.\nКОМП'ЮТЕР");
			var imgReboot = new Image(40, 42, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconReboot"));
			butConfig[2].Controls.Add(imgReboot);
			var butSystem = new ButtonZoomable[2];
			butSystem[0] = new ButtonZoomable(30, 30, 217, 240);
			butSystem[0].UsualBackColor = butSystem[0].PressedBackColor = new Color(33, 85, 143); ;
			butSystem[0].UsualTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.TextButton);
			butSystem[0].Name = "FileManager";
			butSystem[0].OnClickAsync += OptionsButtonsClick;
			butSystem[0].SetText("\n\n\n\nФАЙЛОВИЙ МЕНЕДЖЕР\nКЛАВІАТУРА");
			butSystem[0].Font = Fonts.OpenSansSemiBold12;
			butSystem[0].Unit = "AdminTab";
			var imgShowKeyboard = new Image(84, 42, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconFileManager"));
			butSystem[0].Controls.Add(imgShowKeyboard);
			upperRightPan.Controls.Add(butSystem[0]);
			butSystem[1] = new ButtonZoomable(278, 30, 217, 240);
			butSystem[1].UsualBackColor = butSystem[1].PressedBackColor = new Color(33, 85, 143); ;
			butSystem[1].UsualTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.TextButton);
			butSystem[1].Name = "Calibrate";
			butSystem[1].OnClickAsync += OptionsButtonsClick;
			butSystem[1].SetText("\n\n\n\nКАЛІБРУВАТИ\nСЕНСОР");
			butSystem[1].Font = Fonts.OpenSansSemiBold12;
			butSystem[1].Unit = "AdminTab";
			var imgCalibrate = new Image(84, 42, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconTarget"));
			butSystem[1].Controls.Add(imgCalibrate);
			upperRightPan.Controls.Add(butSystem[1]);
			var butDelete = new ButtonZoomable[3];
			for (byte i = 0; i < 3; i++) {
				butDelete[i] = new ButtonZoomable(30 + i * 165, 30, 135, 240);
				butDelete[i].UsualBackColor = butDelete[i].PressedBackColor = Color.SeaGreen;
				butDelete[i].Font = Fonts.OpenSansSemiBold12;
				butDelete[i].Unit = "AdminTab";
				butDelete[i].OnClickAsync += OptionsButtonsClick;
				lowerLeftPan.Controls.Add(butDelete[i]);
			}
			butDelete[0].Name = "DeleteProviders";
			butDelete[0].SetText("\n\n\n\nВИДАЛИТИ\nПРОВАЙДЕРІВ");
			var imgDeleteProviders = new Image(36, 42, LoaderTextureFont.Atlas,
				LoaderTextureFont.GetRectangle("IconDeleteProviders"));
			butDelete[0].Controls.Add(imgDeleteProviders);
			butDelete[1].Name = "DeleteHotlinks";
			butDelete[1].SetText("\n\n\n\nВИДАЛИТИ\nПОПУЛЯРНЕ");
			var imgDeleteHotlinks = new Image(36, 42, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconDeletePopular"));
			butDelete[1].Controls.Add(imgDeleteHotlinks);
			butDelete[2].Name = "DeleteFee";
			butDelete[2].SetText("\n\n\n\nВИДАЛИТИ\nКОМІСІЇ");
			var imgDeleteFee = new Image(36, 42, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconDeleteFee"));
			butDelete[2].Controls.Add(imgDeleteFee);
			// MD5 is used here only to compare file contents. The theme button whose file matches
			// the current theme.bin is disabled, marking it as the active theme.
			var md5 = new MD5CryptoServiceProvider();
			var hash = Terminal.Providers.HexHelper.ToString(md5.ComputeHash(File.ReadAllBytes($"{ApplicationConfig.Instance.WorkDir}/theme.bin")));
			var files = Directory.GetFiles(ApplicationConfig.Instance.WorkDir + "/Content/Themes");
			var butThemes = new ButtonZoomable[files.Length];
			// Splits the 525-pixel panel width among the theme files, with a 30-pixel margin at
			// each end and between buttons. For example, three files give (525 − 120) / 3 = 135.
			// The Themes folder must contain at least one file, otherwise this divides by zero.
			var wt = (525 - 30 * (files.Length + 1)) / files.Length;
			for (byte i = 0; i < files.Length; i++) {
				var colors = Theme.Instance.GetBgColor(files[i]);
				var img = new Image(0, 0, wt, 240, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("BackgroundTopLayer")) {
					Color = colors[1]
				};
				butThemes[i] = new ButtonZoomable(30 + i * (30 + wt), 30, wt, 240, ButtonZoomableRadius.R5);
				butThemes[i].DisabledColor = 
					butThemes[i].UsualBackColor = 
					butThemes[i].PressedBackColor = colors[0];
				// The button Name holds the theme's file name with its extension.
				// BgOnChangeSelected uses it both as the copy source and to derive the target
				// name.
				butThemes[i].Name = files[i].Split(Path.DirectorySeparatorChar).Last();
				butThemes[i].OnClickAsync += BgOnChangeSelected;
				butThemes[i].Unit = "AdminTab";
				butThemes[i].Controls.Add(img);
				var thisHash = Terminal.Providers.HexHelper.ToString(md5.ComputeHash(File.ReadAllBytes(files[i])));
				if (thisHash == hash) {
					butThemes[i].Enabled = false;
				}
				lowerRightPan.Controls.Add(butThemes[i]);
			}
			_controls.Add(pan);
		}

		/// <summary>
		/// Activates a theme by copying it over the work-directory file. The target name is the
		/// first five characters of the source name's stem plus its extension, so "themeBlue.bin"
		/// becomes "theme.bin". A stem shorter than five characters makes Substring throw.
		/// </summary>
		private void BgOnChangeSelected(XNA.Controls.Control control) {
			File.Copy(ApplicationConfig.Instance.WorkDir + "/Content/Themes/" + control.Name, ApplicationConfig.Instance.WorkDir + "/" + control.Name.Split('.')[0].Substring(0, 5) + "." + control.Name.Split('.')[1], true);
			// All sibling theme buttons are re-enabled before the clicked one is disabled, so
			// exactly one button shows as the active theme.
			for (byte i = 0; i < control.Parent.Controls.Count; i++) {
				control.Parent.Controls[i].Enabled = true;
			}
			control.Enabled = false;
			// The cached RescuerBg.jpg is deleted so it does not outlast the theme change. The
			// popup warns that the new theme takes effect only after a restart.
			if (File.Exists(ApplicationConfig.Instance.WorkDir + "/RescuerBg.jpg"))
				File.Delete(ApplicationConfig.Instance.WorkDir + "/RescuerBg.jpg");
			Popup.Instance.Show("Зміна теми вступить в силу після перезапуску");
		}

		/// <summary>
		/// Dispatches option buttons by the Name assigned in TabOptions. Names with no matching
		/// case are ignored.
		/// </summary>
		private void OptionsButtonsClick(Control control) {
			switch (control.Name) {
				case "StartConfig":
					Commons.StartConfig();
					break;
				case "Restart":
					Manager.Restart(0);
					break;
				case "Reboot":
					Manager.Reboot();
					break;
				case "Calibrate":
					Manager.CalibrateTouch();
					break;
				case "DeleteProviders":
					Loader.Instance.DeleteDictionary();
					break;
				// Removing popular entries also deletes the templates, in that order.
				case "DeleteHotlinks":
					Loader.Instance.DeleteHotlinks();
					Loader.Instance.DeleteTemplates();
					break;
				case "DeleteFee":
					Loader.Instance.DeleteCommissions();
					break;
				case "FileManager":
					// The on-screen keyboard is launched only when the configured OS string
					// contains "arch", compared case-insensitively. On other systems a popup is
					// shown and only the file manager opens.
					if (ApplicationConfig.Instance.OS.ToLower().Contains("arch")) {
						ShowKeyboard();
						ShowFileManager();
					}
					else {
						Popup.Instance.Show("Сенсорна клавіатура не підтримується в Arm");
						ShowFileManager();
					}
					break;
			}
		}

		/// <summary>
		/// Starts the onboard keyboard through the shell. Disposing the Process object only
		/// releases its handle and leaves the keyboard running. A failed start is not caught here.
		/// </summary>
		private void ShowKeyboard() 
		{
			using (var p = new Process()) 
			{
				p.StartInfo.FileName = "onboard";
				p.StartInfo.UseShellExecute = true;
				p.Start();
			}
		}


		/// <summary>
		/// Same as ShowKeyboard but for the file manager. Any start failure is caught and dropped,
		/// so the admin screen keeps working without it.
		/// </summary>
		private void ShowFileManager() 
		{
			try 
			{
				using (var p = new Process()) 
				{
					p.StartInfo.FileName = "pcmanfm";
					p.StartInfo.UseShellExecute = true;
					p.Start();
				}
			}
			catch (Exception e) 
			{
			}
		}

		/// <summary>
		/// Builds the technician-actions tab. Each stored action becomes a row, and the send button
		/// is enabled only while at least one row is checked.
		/// </summary>
		private void TabTechnicsActions() {

			_selectedIndexTab = 4;
			var listBoxActions = new ListBoxUniversal(50, 180, 1180, 650, 50);
			var arrow = SharedElements.Arrow;
			arrow.SetPosition(258, 30);
			arrow.Angle = 90f;
			var butSendActions = new ButtonZoomable(930, 860, 320, 90, ButtonZoomableRadius.R20){
				Name = "Отправить_техников",
				Unit = "Administrator",
				Font = Fonts.OpenSansSemiBold19,
				UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.NotImportant),
				UsualTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.NotImportant)
			};
			// The lambda reads listBoxActions when the button is clicked. By then the variable
			// holds the list box assigned below, which contains the rows. Disabling the button
			// first stops a second click from sending the report twice.
			butSendActions.OnClickAsync += control => {
				butSendActions.Enabled = false;
				SendTechnicsActions(listBoxActions);
			};
			butSendActions.SetText("ВІДПРАВИТИ ЗВІТ");
			butSendActions.SetSecondaryText("звіт на сервер");
			butSendActions.Align = Align.Near;
			butSendActions.Controls.Add(arrow);
			// The button starts disabled because no row is checked yet.
			butSendActions.Enabled = false;
			var panelCaption = new Label(10, 6, _titleColor, Fonts.OpenSans14);
			panelCaption.SetText("Виконано                            Опис                                                                                                           Примітки");
			listBoxActions = new ListBoxUniversal(10, 10, 1200, 620, 62)
			{
				BackColor = Color.Transparent,
				SeparatorColor = Color.Transparent,
				Selectable = false
			};
			var techAct = TotalStorage.Instance.TechnicsActionData.Load().ToArray();
			if (techAct.Any()) {
				for (byte i = 0; i < techAct.Length; i++) {
					// Each row's Tag holds the action Id, which SendTechnicsActions reads back.
					// The order in which controls are added below gives the fixed positions 0 =
					// background, 1 = checkbox, 2 = comment box that other code indexes on.
					var pan = new Plate(0, 0, 1190, 62, true)
					{
						Color = Color.Transparent,
						Tag = techAct[i].Id
					};
					var checkBoxBg = new Panel(2, 2, 58, 58)
					{
						Color = new Color(0, 0, 0, 60)
					};
					var checkBox = new ExtendedCheckBox(11, 11)
					{
						TextColor = _textColor,
						BackColor = Color.Azure,
						Font = Fonts.OpenSans16
					};
					checkBox.SetText(techAct[i].TechnicianAction);
					// Checking any box enables sending. Unchecking one rescans every row and keeps
					// the button enabled only if another box is still checked.
					checkBox.OnCheckChanged += control => {
						if ((control as ExtendedCheckBox).Checked) {
							butSendActions.Enabled = true;
						} else {
							var enabled = false;
							for (byte j = 0; j < listBoxActions.Items.Count; j++) {
								if (((listBoxActions.Items[j] as Plate).Controls[1] as ExtendedCheckBox).Checked) {
									enabled = true;
									break;
								}
							}
							butSendActions.Enabled = enabled;
						}
					};
					var txtComment = new TextBox(550, 2, 620, 58, Fonts.OpenSans14)
					{
						TextColor = _textColor,
						BackColor = new Color(0, 0, 0, 60),
						FixedSize = true
					};
					// Tapping a comment box goes through OnPressTextBox.
					txtComment.OnClick += OnPressTextBox;

					pan.Controls.Add(checkBoxBg);
					pan.Controls.Add(checkBox);
					pan.Controls.Add(txtComment);

					listBoxActions.Add(pan);
				}
				listBoxActions.MoveThumb(0);
			}
			var panCaption = new Panel(30, 130, 1220, 40, PanelType.Flat, ButtonZoomableRadius.R15)
			{
				Color = new Color(0, 0, 0, 150)
			};
			panCaption.Controls.Add(panelCaption);
			var panListBoxActions = new Panel(30, 170, 1220, 640, PanelType.Transparent, ButtonZoomableRadius.R15)
			{
				Color = new Color(0, 0, 0, 40)
			};
			panListBoxActions.Controls.Add(listBoxActions);
			// The previous tab's controls are cleared only once the new controls are fully built.
			_controls.Clear();
			_controls.Add(panCaption);
			_controls.Add(panListBoxActions);
			_controls.Add(butSendActions);
		}

		/// <summary>
		/// Sends checked actions as one package. The preloader stays open until the finally block
		/// closes it, which also covers the early return when nothing is checked.
		/// </summary>
		private void SendTechnicsActions(ListBoxUniversal listBox) {
			Preloader.Instance.Show("Відправка звіту техніка");
			try {
				// Without a logged-in user, the encashment sender's user is used instead, or
				// failing that a placeholder named "unknown".
				if (_user == null) {
					if (SendIncass.Instance.User != null)
						_user = SendIncass.Instance.User;
					else {
						_user = new User
						{
							FullName = "unknown"
						};
					}
				}
				var package = new TechnicsActionsPackage();
				package.Guid = (uint)DateTime.Now.Subtract(new DateTime(2016, 1, 1)).TotalSeconds;
				package.CashierId = _user.CashierId;
				var actionsComments = new List<TechnicsAction>();
				for (byte i = 0; i < listBox.Items.Count; i++) {
					// Controls[1] is the checkbox and Controls[2] the comment box, because of the
					// order rows are built in TabTechnicsActions. The (uint) cast unboxes the Tag,
					// so the stored Id must be a boxed uint.
					if (((listBox.Items[i] as Plate).Controls[1] as ExtendedCheckBox).Checked) {
						var action = new TechnicsAction
						{
							Id = (uint)(listBox.Items[i] as Plate).Tag
						};
						// An empty comment leaves action.Comment unset instead of sending an empty
						// string.
						if (!string.IsNullOrEmpty(((listBox.Items[i] as Plate).Controls[2] as TextBox).Text))
							action.Comment = ((listBox.Items[i] as Plate).Controls[2] as TextBox).Text;
						actionsComments.Add(action);
					}
				}
				if (actionsComments.Count == 0)
					return;
				package.TechnicianActions = actionsComments.ToArray();
				var billingProtocol = new BillingProtocol();
				var result = billingProtocol.SendTechnicsActions(package);
				// The list is cleared whether or not the send succeeded, because a failed package
				// is handed to the retry queue below.
				listBox.Clear();
				Preloader.Instance.Close(false);
				if (result) {
					Popup.Instance.Show("Звіт техніка відправлений успішно");
				} else {
					Popup.Instance.Show("Звіт не відправлений, але відправиться автоматично пізніше");
					// On failure, a deposition task is queued to call SendTechnicsActions by name
					// on the same protocol object with the same package.
					var task = DepositionTask.CreateObject<BillingProtocol>(billingProtocol, nameof(BillingProtocol.SendTechnicsActions), new object[] {
							package
						}, TaskType.BillingProtocol, string.Empty);
					ExecuteDepositionTask.Instance.Enqueue(task);
				}
			}
			finally {
				Preloader.Instance.Close(false);
			}
		}
	}
}
