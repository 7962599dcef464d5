/*
 * Builds the administrator tab for managing program versions. It lists the backup folders under
 * WorkDir/../Data/BackUp/, shows the current version, and adds three buttons: search for an update
 * and then install it, roll back to a selected backup, and delete a backup. The click handlers
 * capture the local list box, so both rollback and delete act on whichever folder name is selected
 * there. The first button's own caption is the state that decides whether a click searches or
 * installs.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Terminal.Entities;
using Terminal.Providers.Hardware.Printer;
using Terminal.Providers.Network;
using Terminal.Providers.Processing;
using Terminal.Providers.Storage;
using Terminal.Service.Loging;
using Terminal.Service.Settings;
using XNA.Controls;
using Themes = XNA.Themes;


namespace Terminal.Payment.UI
{
    partial class Administrator: Screen
    {
        private void TabVersionsSoft()
        {
            // Records tab 6 as the active one and drops the previous tab's controls, so the screen
            // then holds only the panels added at the end of this method.
            _selectedIndexTab = 6;
            _controls.Clear();
            Panel panel1 = new Panel(30, 130 ,1220, 352, PanelType.ZoomableRadius, ButtonZoomableRadius.All)
            {
                Color = new Color(0, 0, 0, 40),
                WithShadow = true
            };
            // Rotated to read vertically beside the two inner panels; the blank lines push the
            // second caption down so it sits next to the current-version panel rather than the
            // backup list.
            Label label1 =new Label(10, 310, _textColor, Fonts.OpenSansBold18) {Angle = 270};
            label1.SetText("  ПОПЕРЕДНІ ВЕРСІЇ\n\n\n\n\n\n\n\n\n\n\n\n\n\n\n\n    ПОТОЧНА ВЕРСІЯ");
            panel1.Controls.Add(label1);
            Panel panel2 = new Panel(60, 20, 450, 312, PanelType.ZoomableRadius, ButtonZoomableRadius.All) {Color = new Color(0, 0, 0, 40)};
            ListBoxUniversal listBoxVersions = new ListBoxUniversal(15, 0, 420, 312, 52)
            {SeparatorColor = (_titleColor * 0.4f), BackColor = Color.Transparent};
            // Each subfolder here is named after the version whose files it holds.
            if (Directory.Exists(ApplicationConfig.Instance.WorkDir + "/../Data/BackUp/"))
            {
                var dirs = Directory.GetDirectories(ApplicationConfig.Instance.WorkDir + @"/../Data/BackUp/");
                for (short i = 0; i < dirs.Length; i++)
                {
                    // Only folder names containing a dot are treated as versions. Any other
                    // folder, and any version folder with no files directly in it, is removed from
                    // disk rather than listed.
                    if (!dirs[i].Contains('.')) Directory.Delete(dirs[i], true);
                    else
                    {
                        if (Directory.GetFiles(dirs[i]).Length == 0) Directory.Delete(dirs[i], true);
                        else
                        {
                            Label labelDir = new Label(0, 10, _textColor, Fonts.OpenSans16);
                            labelDir.SetText(dirs[i].Split('/').Last());
                            listBoxVersions.Add(labelDir);
                        }
                    }
                }
            }
            panel2.Controls.Add(listBoxVersions);

            Panel panel3 = new Panel(585, 20, 615, 312, PanelType.ZoomableRadius, ButtonZoomableRadius.All) { Color = new Color(0, 0, 0, 40) };
            Label label =new Label(160, 110, _textColor, Fonts.OpenSansBold47);
            label.SetText(ApplicationConfig.Instance.Point.Version);
            panel3.Controls.Add(label);
            Panel panel4 = new Panel(30, 512 ,520, 300, PanelType.ZoomableRadius, ButtonZoomableRadius.All)
            {
                Color = new Color(0, 0, 0, 40),
                WithShadow = true
            };
            // Три кнопки у менеджері версій
            ButtonZoomable[] butVerSoft = new ButtonZoomable[3];
            butVerSoft[0] = new ButtonZoomable(20, 20, 230,120, ButtonZoomableRadius.All) { Name = "SeachUpdating" };
            butVerSoft[0].SetText("ПОШУК ОНОВЛЕННЯ");
            butVerSoft[0].UsualBackColor = Themes.Theme.Instance.GetUsualButtonBg(Themes.ButtonPurpose.Gradient2Pink);
            butVerSoft[0].UsualTextColor = Themes.Theme.Instance.GetUsualButtonText(Themes.ButtonPurpose.Gradient2Pink);
            // Two-step button: while its caption is one of the three search captions it queries
            // the server; once an update is found the caption becomes "ВСТАНОВИТИ", and the next
            // click takes the install branch.
            butVerSoft[0].OnClickAsync += control =>
            {
                if (butVerSoft[0].GetText() == "ПОШУК ОНОВЛЕННЯ" || butVerSoft[0].GetText() == "ПОИСК ОБНОВЛЕНИЙ" || butVerSoft[0].GetText()== "UPDATES SEARCHING")
                {
                    Preloader.Instance.Show("ЙДЕ ПОШУК ОНОВЛЕННЯ");
                    string servicename = "/updater/new-version";
                    try
                    {
                        string infoservice = new StringBuilder(100).Append("?repository=stable").Append("&current_version=")
                            .Append(ApplicationConfig.Instance.Point.Version).ToString();
                        // Item1 is the offered version string and Item2 its size in bytes. A size
                        // of 0 is reported as no server connection, and -1 as already up to date.
                        var fileinfo = ServiceServer.Instance.CheckFile(servicename, infoservice);
                        string ver = fileinfo.Item1;
                        long size = fileinfo.Item2;
                        if (size == 0) Popup.Instance.Show("Не вдалося підключитись до сервера");
                        else
                        {
                            if (size == -1) Popup.Instance.Show("У вас встановлена остання версія");
                            else
                            {
                                butVerSoft[0].SetText("ВСТАНОВИТИ");
                                ver = String.Join(".", ver.Split('.'), 0, 4);
                                // Bytes are shown in megabytes: 5242880 / 1024 / 1024 gives 5.
                                Popup.Instance.Show("Доступна версія " + ver + ", загальний розмір " +
                                                    ((float) size / 1024 / 1024).ToCurrencyString() +
                                                    " Mб. Для встановлення натисніть кнопку 'Встановити'");
                            }
                        }
                    }
                    finally
                    {
                        // Runs even when the server check throws, so the preloader never stays on
                        // screen. There is no catch here, so an exception still leaves the
                        // handler.
                        Preloader.Instance.Close();
                    }
                }
                else
                {
                    // Installing only queues an update command; the download happens elsewhere,
                    // which is why the message says the program is not blocked.
                    ClientMQ.AddAnyCommand(CommandType.Update, null);
                    MessageBox.Show(SharedElements.MessageBoxTitle, "Команда оновлення створена. Завантаження оновлення відбувається без блокування програми", MessageBoxButtons.Ok, null, 10000);
                }
            };
            butVerSoft[1] = new ButtonZoomable(270, 20, 230,120, ButtonZoomableRadius.All) { Name = "RollBack" };
            butVerSoft[1].SetText("ПОВЕРНУТИ");
            butVerSoft[1].UsualBackColor = Themes.Theme.Instance.GetUsualButtonBg(Themes.ButtonPurpose.Gradient2Pink);
            butVerSoft[1].UsualTextColor = Themes.Theme.Instance.GetUsualButtonText(Themes.ButtonPurpose.Gradient2Pink);
            butVerSoft[1].OnClickAsync += control =>
            {
                // SelectedIndex -1 means nothing is selected, so there is no folder name to act
                // on.
                if (listBoxVersions.SelectedIndex == -1)
                { Popup.Instance.Show("Виберіть потрібну версію"); }
                else
                {
                    try
                    {
                        string name = (listBoxVersions.SelectedItem as Label).GetTextValue();
                        if (Convert.ToInt16(name.Split('.')[2]) < 4)
                        {
                            if (PaymentProvider.PaymentLogic.CurrentMoneyEncashment.GetTotalAmount() > 0 ||
                                TotalStorage.Instance.MoneyEncashmentData.Load(IncassationStatus.Printed).Any())
                            {
                                MessageBox.Show(SharedElements.MessageBoxTitle, "Спочатку закрийте інкасацію",
                                    MessageBoxButtons.Ok, null, 10000);
                                return;
                            }
                        }
                        DirectoryInfo dirInfo = new DirectoryInfo(ApplicationConfig.Instance.WorkDir + "/../Data/BackUp/" + name);
                        if(!dirInfo.GetFiles().Any()) Popup.Instance.Show("Папка "+name+" порожня");
                        string pathIn = ApplicationConfig.Instance.WorkDir + @"/Content/";
                        string pathTo;
                        // The currently installed files are parked in a backup folder named after
                        // the current version, so that version stays listed and can be restored
                        // later.
                        if (!Directory.Exists(ApplicationConfig.Instance.WorkDir + @"/../Data/BackUp/" + ApplicationConfig.Instance.Point.Version))
                        {
                            pathTo = Directory.CreateDirectory(ApplicationConfig.Instance.WorkDir + @"/../Data/BackUp/" + ApplicationConfig.Instance.Point.Version + "/").ToString();
                        }
                        else pathTo = ApplicationConfig.Instance.WorkDir + @"/../Data/BackUp/" + ApplicationConfig.Instance.Point.Version + "/";
                        
                        foreach (FileInfo info in dirInfo.GetFiles())
                        {
                            // Content files (.xnb) go into WorkDir/Content/. All other files
                            // except Updater.exe go into WorkDir itself.
                            if (info.Extension == ".xnb")
                            {
                                // Replace moves the backup file into place and moves the file it
                                // overwrites into pathTo in the same step. When no file exists at
                                // the target, the backup file is simply moved, and nothing of the
                                // current version is saved for that name.
                                if (File.Exists(pathIn + info.Name)) info.Replace( pathIn + info.Name, pathTo+ info.Name, true);
                                else
                                {
                                    info.MoveTo(pathIn + info.Name);
                                }
                            }
                            else if (info.Name != "Updater.exe")
                            {
                                if (File.Exists(ApplicationConfig.Instance.WorkDir + "/" + info.Name)) info.Replace(ApplicationConfig.Instance.WorkDir + "/" + info.Name, pathTo + info.Name, true);
                                else
                                {
                                    info.MoveTo(ApplicationConfig.Instance.WorkDir + "/" + info.Name);
                                }
                            }
                            // After a .sqlite file is placed in WorkDir, a copy of it also
                            // replaces the same-named file in WorkDir/../Data/.
                            if (info.Extension == ".sqlite")
                            {
                                File.Delete(ApplicationConfig.Instance.WorkDir +"/../Data/"+ info.Name);
                                File.Copy(ApplicationConfig.Instance.WorkDir +"/" + info.Name, ApplicationConfig.Instance.WorkDir + "/../Data/" + info.Name);
                            }
                        }
                        // Commission data is wiped only once the files are swapped, so a refused or
                        // failed rollback keeps it.
                        TotalStorage.Instance.CommissionData.RemoveAll();
                        Popup.Instance.Show("Версія змінена. Перезапустіть програму, щоб зміни вступили в силу");
                        // Disables the rollback button after a rollback completes, so it can't be
                        // pressed again on this screen; the swap only takes effect after a
                        // restart.
                        control.Enabled = false;
                    }
                    catch (Exception e)
                    {
                        Popup.Instance.Show("Не вдалося вернути стару версію. Помилка "+e.Message);
                        Logs.AppError.Error("Not possible return older version {0}", e.ToString());
                    }
                }
            };
            butVerSoft[2] = new ButtonZoomable(20, 160, 480,120, ButtonZoomableRadius.All) { Name = "Delete" };
            butVerSoft[2].SetText("ВИДАЛИТИ");
            butVerSoft[2].UsualBackColor = Themes.Theme.Instance.GetUsualButtonBg(Themes.ButtonPurpose.BgRed);
            butVerSoft[2].UsualTextColor = Themes.Theme.Instance.GetUsualButtonText(Themes.ButtonPurpose.BgRed);
            butVerSoft[2].OnClickAsync += control =>
            {
                if (listBoxVersions.SelectedIndex == -1)
                { Popup.Instance.Show("Виберіть потрібну версію"); }
                else
                {
                    try
                    {
                        string name = (listBoxVersions.SelectedItem as Label).GetTextValue();
                        // Deletes the selected backup folder and everything under it, then
                        // rebuilds the list from what remains on disk.
                        Directory.Delete(ApplicationConfig.Instance.WorkDir + "/../Data/BackUp/" +name, true);
                        Popup.Instance.Show("Версія " + name + " назавжди видалена з вашого терміналу");
                        listBoxVersions.Clear();
                        var dirs = Directory.GetDirectories(ApplicationConfig.Instance.WorkDir + @"/../Data/BackUp/");
                        for (short i = 0; i < dirs.Length; i++)
                        {
                            // As in the initial listing, folders without a dot in their name are
                            // deleted. Unlike that listing, empty version folders are still shown
                            // here, and the items use a different font and colour.
                            if (!dirs[i].Contains('.')) Directory.Delete(dirs[i], true);
                            else
                            {
                                Label label1 = new Label(5, 0, Themes.Theme.Instance.GetLabelColor(Themes.LabelPurpose.Gold1), Fonts.OpenSans13);
                                label1.SetText(dirs[i].Split('/').Last());
                                listBoxVersions.Items.Add(label1);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Popup.Instance.Show("Не вдалося видалити стару версію. Помилка " + e.Message);
                        // Only the exception message is logged here, while a failed rollback logs
                        // the full exception text.
                        Logs.AppError.Error("Not possible delete old version {0}", e.Message);
                    }
                }
            };
            // Gives the three buttons the same unit and font before placing them in the button
            // panel.
            for (byte i = 0; i < 3; i++)
            {
                butVerSoft[i].Unit = "Admin";
                butVerSoft[i].Font = Fonts.OpenSansSemiBold15;
                panel4.Controls.Add(butVerSoft[i]);
            }     
            Panel panel5 = new Panel(580, 512, 670, 300, PanelType.ZoomableRadius, ButtonZoomableRadius.All) { Color = new Color(0, 0, 0, 40), WithShadow = true };
            // The backup list panel and the current-version panel are children of panel1, so their
            // coordinates are relative to it.
            panel1.Controls.Add(panel2);
            panel1.Controls.Add(panel3);
            Label label7= new Label(110, 10, Color.Coral, Fonts.OpenSans15);
            label7.SetText("УВАГА!!!\nДля запобігання порушення залежностей повертайтесь\nдо попередньої версії поступово від версії до версії.");
            Label label8 =new Label(20, 170, Color.Coral, Fonts.OpenSans15);
            label8.SetText("Після старту попередньої версії оновіть довідник провайдерів.");
            Image image4 = new Image(20, 20, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconInfoRounded"))
            { Color = _titleColor };
            panel5.Controls.Add(image4);
            panel5.Controls.Add(label7);
            panel5.Controls.Add(label8);
            _controls.Add(panel1);
            _controls.Add(panel4);
            _controls.Add(panel5);
        }

        /// <summary>
        /// Matches a payment whose cheque equals the Tag of the label selected in _listBox1. This
        /// assumes an item is selected and that its Tag is not null.
        /// </summary>
        private bool SelChequeClick(Terminal.Entities.Payment x) => x.Cheque == ((_listBox1.SelectedItem as Label).Tag).ToString();
        /// <summary>
        /// Matches the encashment whose Uid equals the stored selected encashment id.
        /// </summary>
        bool SelEncashmentClick(Incassation x) => x.Uid == _selectedEncashmentId;
        /// <summary>
        /// Uses the same cheque-to-Tag match as the cheque predicate above, with the same
        /// requirement of a selected label whose Tag is not null.
        /// </summary>
        private bool SelRejectClick(Terminal.Entities.Payment x) => x.Cheque == ((_listBox1.SelectedItem as Label).Tag).ToString();

    }
}
