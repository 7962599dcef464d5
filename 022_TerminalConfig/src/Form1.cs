/*
 * Drives a configuration window for a payment kiosk. Loading runs as a chain of hardware steps:
 * modem, then bill validator, then optional coin acceptor, then printer. Each step asks Equipment
 * for the next one, and the results come back into FillLoading through Equipment.HandlerMessage.
 * FillLoading moves each result onto the UI thread and advances a progress bar of five steps. The
 * tab pages stay disabled until the chain sets AllLoaded or the user stops the search. After that,
 * Save writes each tab's settings in a fixed order, notifies the watchdog, releases the devices
 * and closes the form, while the other buttons run one-off maintenance actions chosen by the
 * button's Name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Keys = System.Windows.Forms.Keys;

using Terminal.Config.UserControls;
using Terminal.Engine;
using Terminal.Entities;
using Terminal.Logic.LifeCycle;
using Terminal.ManagerApplication;
using Terminal.Providers;
using Terminal.Providers.Hardware.BillValidator;
using Terminal.Providers.Hardware.Printer;
using Terminal.Providers.Storage;
using Terminal.Service.Loging;
using Terminal.Service.Settings;

namespace Terminal.Config
{
    public partial class Form1 : Form
    {
        #region Fields
        private delegate void Delegate1(TypeLoading typeLoading, object value);
        /// <summary>
        /// Signature of ChangeProgress, kept as a delegate so Invoke can run it on the UI thread
        /// from the background loading task.
        /// </summary>
        private delegate void LoadingProgressHandler(string text, int pos);
        private LoadingProgressHandler LoadingProgress;
        /// <summary>
        /// The validator created by InitValidator or reported by a Validate result; InitValidator
        /// compares it with Equipment.Instance.Validator to tell whether initialization was
        /// accepted.
        /// </summary>
        private BillValidator _billValidator;
        /// <summary>
        /// POS usage as it was when the form opened; SaveOtherSettings compares it with the value
        /// at save time to detect switching the POS terminal off.
        /// </summary>
        private bool _posWasUsed;
        #endregion

        #region Properties
        /// <summary>
        /// Static, so it outlives this form instance; once true, the loading cases stop moving the
        /// progress bar and stop requesting further steps.
        /// </summary>
        public static bool AllLoaded { get; set; }
        #endregion

        #region Constructors
        public Form1()
        {
            // Must run first: every later step reads ApplicationConfig.Instance (PosSettings,
            // NetworkSettings, WorkDir, Point).
            ApplicationConfig.Instance.Init();

            if (NeedAutorize)
            {
                var login = new Enter();

                // Any result other than OK from the login dialog closes and disposes the form.
                if (login.ShowDialog() != DialogResult.OK)
                {
                    Close();
                    Dispose();
                }
            }

            InitializeComponent();

            // Replaces the designer's "F1...F7" hint because Form1_KeyDown also handles F8.
            labelF.Text = "F1...F8";
            tabControl1.Size = new System.Drawing.Size(1233, 1026);
            // A /boot/syslinux directory selects a taller client area (1280x1180); otherwise it is
            // 1280x1024.
            if (Directory.Exists("/boot/syslinux"))
            {
                ClientSize = new System.Drawing.Size(1280, 1180);
            }
            else ClientSize = new System.Drawing.Size(1280, 1024);
            // Lets Form1_KeyDown see Esc, F-keys and Ctrl+S even while a child control on a tab
            // has focus.
            KeyPreview = true;
            LoadingProgress = ChangeProgress;
            string output;
            // Each line of "xrandr | grep current" output arrives in the callback. A line
            // containing the text 768 marks the display as low resolution, so the form is shrunk
            // to 80% width and 70% height (a 1280-wide area becomes 1024, a 1024-tall one about
            // 717). The fonts are then reduced by ScaleControl.
            Helper.SystemCommand("/bin/bash", "-c \"xrandr | grep current\"", null, true, false, (sender, e) =>
            {
                if (!string.IsNullOrEmpty(e.Data) && e.Data.Contains("768"))
                {
                    Commons.IsLowResolution = true;
                    Scale(new SizeF(0.80f, 0.70f));
                    
                    foreach (Control control in Controls)
                    {
                        this.ScaleControl(control);
                    }
                }
            }, out output, true);

            // Captured before any tab can change PosSettings, so it holds the state at startup.
            _posWasUsed = ApplicationConfig.Instance.PosSettings.UsePosTerminal;

            try
            {
                // Reading the payment software version may throw; the error is logged as a warning
                // and the label keeps only the configurator version.
                labelVersion.Text += $"        Версия платежного ПО: {ApplicationConfig.Instance.Point.Version}";
            }
            catch (Exception ex) { Logs.AppError.Warning(ex.ToString()); }
        }

        /// <summary>
        /// Shrinks the fonts of text-bearing controls so they still fit after the form is scaled
        /// down: TextBox fonts go to 60% and the rest to 70%. For example, a 12 pt button font
        /// becomes 8.4 pt and a 12 pt text box font becomes 7.2 pt. The font name, style and GDI
        /// charset are kept, and the unit is set to points.
        /// </summary>
        private void ScaleControl(Control control)
        {
            if (control is Button || control is CheckBox || control is Label || control is TextBox || control is RadioButton || control is ListBox)
            {
                var name = control.Font.Name;
                var size = control.Font.Size;
                var style = control.Font.Style;
                var g = control.Font.GdiCharSet;
                if (control is TextBox)
                    control.Font = new Font(name, size * 0.6f, style, GraphicsUnit.Point, g);
                else
                    control.Font = new Font(name, size * 0.7f, style, GraphicsUnit.Point, g);
            }

            // Recurses through every container, so buttons inside group boxes inside tab pages are
            // reached as well; containers themselves keep their font unless they match the list
            // above.
            foreach (Control cont in control.Controls)
            {
                ScaleControl(cont);
            }
        }
        #endregion

        /// <summary>
        /// Read only in the constructor, so it has to be set before the form is created.
        /// </summary>
        public static bool NeedAutorize { get; set; }
        /// <summary>
        /// The designer subscribes this handler to both KeyDown and KeyUp, so it runs on the press
        /// and again on the release of a key.
        /// </summary>
        private void Form1_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                // Esc leaves without saving: it stops the network tab's work, sends "config" plus
                // this process id to the watchdog, then closes. Unlike the exit button, it does
                // not call DisposeDevices.
                case Keys.Escape:
                    network1.GiveUp();
                    TcpClientForWatchdog.Send($"config {Process.GetCurrentProcess().Id}");
                    Close();
                    Dispose();
                    break;
                // F1..F8 select tab indexes 0..7 in the designer's order (load log, terminal,
                // network, bill validator, printer, connections, cards, coin). The last tab at
                // index 8 has no key. Each case is ignored while the tab control is disabled
                // during loading.
                case Keys.F1:
                    if (tabControl1.Enabled) tabControl1.SelectedIndex = 0;
                    break;
                case Keys.F2:
                    if (tabControl1.Enabled) tabControl1.SelectedIndex = 1;
                    break;
                case Keys.F3:
                    if (tabControl1.Enabled) tabControl1.SelectedIndex = 2;
                    break;
                case Keys.F4:
                    if (tabControl1.Enabled) tabControl1.SelectedIndex = 3;
                    break;
                case Keys.F5:
                    if (tabControl1.Enabled) tabControl1.SelectedIndex = 4;
                    break;
                case Keys.F6:
                    if (tabControl1.Enabled) tabControl1.SelectedIndex = 5;
                    break;
                case Keys.F7:
                    if (tabControl1.Enabled) tabControl1.SelectedIndex = 6;
                    break;
                case Keys.F8:
                    if (tabControl1.Enabled) tabControl1.SelectedIndex = 7;
                    break;
                // Ctrl+S saves, but only once loading has enabled the tabs.
                case Keys.S:
                    if (e.Control)
                        if (tabControl1.Enabled) Save();
                    break;
            }
        }

        /// <summary>
        /// Saves the tabs in a fixed order. If the credit card, network or printer tab returns
        /// false, the method returns early and the form stays open. Anything saved before that
        /// point stays saved, so moving a call changes what is persisted on a failed save. Only a
        /// complete save queues the send task, notifies the watchdog, releases the devices and
        /// closes the form.
        /// </summary>
        private void Save()
        {
            network1.GiveUp();
            terminal1.SaveSettings();
            validator1.SaveSettings();
            if (!creditCard1.SaveSettings()) return;

            coin1.SaveSettigs();
            SaveOtherSettings();
            if (!network1.SaveSettings()) return;
            if (!this.printer1.SaveSettings()) return;
            // Queues a stored task that calls DepositedSending's "DepositedSendSettings" with no
            // arguments, so the saved settings are sent later by whatever processes TaskData.
            TotalStorage.Instance.TaskData.Store(DepositionTask.CreateObject<DepositedSending>(DepositedSending.Instance,
                                                          "DepositedSendSettings",
                                                          Array.Empty<object>(),
                                                          TaskType.Unknown,
                                                          String.Empty));
            Logs.Main.Debug("Сохранили настройки конфигуратора");
            // The watchdog is told before devices are released and the form is disposed.
            TcpClientForWatchdog.Send($"config {Process.GetCurrentProcess().Id}");
            DisposeDevices();
            Close();
            Logs.Main.Debug("Закрыли форму");
            Dispose();
        }

        /// <summary>
        /// Releases hardware held by the shared Equipment singleton so other processes can open the
        /// ports. Each device is optional; a missing one is skipped through the null-conditional
        /// calls.
        /// </summary>
        private void DisposeDevices()
        {
            if (Equipment.Instance != null)
            {
                // Bill acceptance is stopped before Dispose; the coin acceptor below follows the
                // same order.
                Equipment.Instance.Validator?.StopReceiveBills();
                Equipment.Instance.Validator?.Dispose();
                Equipment.Instance.Printer?.Dispose();
                if (Equipment.Instance.Modems != null)
                {
                    // The index is a byte, so this loop assumes fewer than 256 modems.
                    for (byte i = 0; i < Equipment.Instance.Modems.Length; i++)
                        Equipment.Instance.Modems[i].Dispose();
                }

                Equipment.Instance.CoinAcceptor?.StopAccept();
                Equipment.Instance.CoinAcceptor?.Dispose();
                Logs.Main.Debug("Освободили устройства в конфигураторе");
            }
        }

        /// <summary>
        /// Every designer button shares this handler and is told apart by its Name string, so
        /// renaming a button in the designer silently disconnects its case.
        /// </summary>
        private void Button_Click(object sender, EventArgs e)
        {
            var button = sender as Button;
            switch (button.Name)
            {
                // Closes without saving or releasing devices and leaves 41 in Program.ExitCode.
                case "buttonRunDebug":
                    Close();
                    Dispose();
                    Program.ExitCode = 41;
                    break;
                // Same exit path as Esc, plus DisposeDevices and a log entry.
                case "butExit":
                    network1.GiveUp();
                    TcpClientForWatchdog.Send($"config {Process.GetCurrentProcess().Id}");
                    DisposeDevices();
                    Logs.Main.Info("Закрыли конфигуратор без сохранения");
                    Close();
                    Dispose();
                    break;
                case "butSave":
                    Save();
                    break;
                case "butCalibrateTouch":
                    Manager.CalibrateTouch();

                    System.Threading.Thread.Sleep(1000);
                    if (File.Exists("/etc/.calib.sh"))
                    {
                        if (MessageBox.Show("Желаете создать резервную копию конфигурации touch screen? В случае сброса вы сможете ее востановить нажав кнопку \"Откат калибровки\"",
                                            "Сохранение резервной копии", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                        {
                            // Creates WorkDir/ReserveCopies on first use; the copy overwrites any
                            // earlier backup, so only the latest calibration is kept for
                            // butBackSetCalib.
                            if (!Directory.Exists(ApplicationConfig.Instance.WorkDir + "/ReserveCopies")) Directory.CreateDirectory(ApplicationConfig.Instance.WorkDir + "/ReserveCopies");
                            File.Copy("/etc/.calib.sh", ApplicationConfig.Instance.WorkDir + "/ReserveCopies/.calib.sh", true);
                        }
                    }

                    break;
                case "butDelEvents":

                    if (MessageBox.Show("Удалить события терминала?", "ПОДТВЕРЖДЕНИЕ", MessageBoxButtons.YesNo, MessageBoxIcon.Question) ==
                        DialogResult.Yes)
                    {
                        TotalStorage.Instance.EventsData.RemoveAll();
                        MessageBox.Show("События удалены", "");
                    }

                    break;
                case "butResetCommission":
                    if (MessageBox.Show("Удалить комиссию на провайдеры?", "ПОДТВЕРЖДЕНИЕ", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        Loader.Instance.DeleteCommissions();
                        MessageBox.Show("Комиссия удалена", "");
                        Logs.Main.Info("Удалили комиссию в конфигураторе");
                    }

                    break;
                case "butResetDictionary":
                    if (MessageBox.Show("Удалить справочник провайдеров?", "ПОДТВЕРЖДЕНИЕ", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        Loader.Instance.DeleteDictionary();
                        MessageBox.Show("Справочник удален", "");
                        Logs.Main.Info("Удалили операторов в конфигураторе");
                    }

                    break;
                case "butResetHotlink":
                    if (MessageBox.Show("Удалить справочник популярного?", "ПОДТВЕРЖДЕНИЕ", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        Loader.Instance.DeleteHotlinks();
                        MessageBox.Show("Справочник удален", "");
                        Logs.Main.Info("Удалили хотлинки в конфигураторе");
                    }

                    break;
                case "butResetRequisite":
                    if (MessageBox.Show("Удалить реквизиты терминала?", "ПОДТВЕРЖДЕНИЕ", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        Loader.Instance.DeletePointInfo();
                        // Clears the cached point settings on Terem as well, so the terminal tab
                        // cannot show the deleted requisites; the ssbg.png image in WorkDir is
                        // removed with them.
                        Terem.PointSettings = null;
                        if (File.Exists($"{ApplicationConfig.Instance.WorkDir}/ssbg.png"))
                            File.Delete($"{ApplicationConfig.Instance.WorkDir}/ssbg.png");

                        MessageBox.Show("Реквизиты удалены");
                        Logs.Main.Info("Удалили реквизиты точки в конфигураторе");
                    }

                    break;
                case "butZitronicSet":
                    Logs.Main.Info("Запустили настройку zitronic в конфигураторе");
                    try
                    {
                        // A failure to start ZyConfig is reported as a missing driver.
                        Helper.SystemCommand("ZyConfig", null, null, true, false, null, out string output, true);
                    }
                    catch (Exception)
                    {
                        MessageBox.Show("У вас не стоит драйвер");
                    }

                    break;
                case "butClearDB":
                    if (MessageBox.Show("Убедитесь, что в базе нет непроведенных платежей и инкассаций. \nОчистить базу данных?",
                                        "Очистка базы данных", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                    {
                        // Deletes the point info and the main database, then files outside it: the
                        // advertising database, the ssbg.png image and /root/Data/Patches.log.
                        Loader.Instance.DeletePointInfo();
                        TotalStorage.Instance.ClearDB();
                        // The advertising database is looked up next to WorkDir, not inside it:
                        // with WorkDir "/root/Terminal" the path becomes
                        // "/root/Data/Remote/Advertising2.sqlite". A missing file only produces a
                        // warning box.
                        var path = Directory.GetParent(ApplicationConfig.Instance.WorkDir).FullName + "/Data/Remote/Advertising2.sqlite";
                        if (File.Exists(path))
                        {
                            File.Delete(path);
                        }
                        else
                            MessageBox.Show("Убедитесь что рекламная база данных существует.\nФайл /root/Data/Remote/Advertising2.sqlite не найден",
                                            "РЕКЛАМНАЯ БД", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        // path is reassigned inside each File.Exists call, so each check and
                        // delete use the same new value.
                        if (File.Exists(path = ApplicationConfig.Instance.WorkDir + "/ssbg.png"))
                            File.Delete(path);
                        if (File.Exists(path = "/root/Data/Patches.log"))
                            File.Delete(path);

                        Logs.Main.Info("Очистили базу данных в конфигураторе");
                    }

                    break;
                case "butFileManager":
                    // Runs only when the OS name contains "arch", compared case-insensitively; on
                    // other systems nothing starts, yet the launch is still logged.
                    if (ApplicationConfig.Instance.OS.ToLower().Contains("arch"))
                    {
                        try
                        {
                            using (var process = new Process())
                            {
                                process.StartInfo.FileName = "pcmanfm";
                                process.StartInfo.UseShellExecute = true;
                                process.Start();
                            }
                        }
                        catch (Exception)
                        {
                            // Any failure to start pcmanfm is reported as an old Arch Linux
                            // version.
                            MessageBox.Show("Эта функция доступна только на Arch Linux от версии 2.0.5 и выше", "Внимание");
                        }
                    }

                    Logs.Main.Info("Запустили файловый менеджер в конфигураторе");
                    break;
                case "butSystemKeyboard":
                    if (ApplicationConfig.Instance.OS.ToLower().Contains("arch"))
                    {
                        // Unlike the file manager case, there is no try here, so a failure to
                        // start onboard throws out of the click handler.
                        using (var process = new Process())
                        {
                            process.StartInfo.FileName = "onboard";
                            process.StartInfo.UseShellExecute = true;

                            process.Start();
                        }
                    }

                    Logs.Main.Info("Запустили экранную клавиатуру в конфигураторе");
                    break;
                case "butReboot":
                    Logs.Main.Info("Перезагружаем компьютер в конфигураторе");
                    Manager.Reboot();
                    // The delay is only stated in the message; Manager.Reboot decides the actual
                    // timing.
                    MessageBox.Show("Компьютер перезагрузится через 10 секунд");
                    break;
                case "buttonStopThread":
                    // Fills the bar to its maximum of 5 while loading is still running.
                    if (!AllLoaded) SetProgress("", 5);
                    // StopThread's result decides whether the printer tab is filled from storage
                    // and AllLoaded is set. The tabs are enabled after this block whatever it
                    // returns.
                    if (Equipment.Instance.StopThread())
                    {
                        Logs.Main.Info("Прервали загрузку программы в конфигураторе");
                        MessageBox.Show("Программа загружена, теперь вы можете с ней работать!", "ГОТОВО");
                        #region Другие каунт контролы
                        try
                        {
                            // Settings stored in the current PrinterSettings format are used as
                            // they are; ObjectNotFoundException switches to the older
                            // PrinterSettingsForStorage record.
                            printer1.FillSettings(TotalStorage.Instance.SettingsData.Load<PrinterSettings>());
                        }
                        catch (ObjectNotFoundException)
                        {
                            try
                            {
                                // Converts the old record and rebuilds its print mode from the
                                // printer class. The class must live in a namespace named after
                                // the printer: Name "VKP80" gives type
                                // "Terminal.Providers.Hardware.Printer.VKP80.VKP80". If no such
                                // type exists, nothing is stored and the tab stays empty.
                                var migrationPrinterSettings =
                                    PrinterSettings.MigrateToNewType(TotalStorage.Instance.SettingsData.Load<PrinterSettingsForStorage>());
                                var printerType = Assembly.GetAssembly(typeof(Printer))
                                                          .GetType($"{nameof(Terminal)}.{nameof(Terminal.Providers)}.{nameof(Terminal.Providers.Hardware)}.{nameof(Terminal.Providers.Hardware.Printer)}.{migrationPrinterSettings.Name}.{migrationPrinterSettings.Name}");
                                if (printerType != null)
                                {
                                    var printer = (Printer)Activator.CreateInstance(printerType);
                                    // A printer that supports CutPartial is set to Cut; any other
                                    // printer is given all of its supported modes as the print
                                    // mode.
                                    migrationPrinterSettings.PrintSettings.PrintMode = printer.SupportedPrintModes.HasFlag(PrintMode.CutPartial)
                                                                                           ? PrintMode.Cut
                                                                                           : printer.SupportedPrintModes;
                                    TotalStorage.Instance.SettingsData.Store(migrationPrinterSettings);
                                    printer1.FillSettings(migrationPrinterSettings);
                                }
                            }
                            catch (ObjectNotFoundException)
                            { }
                        }

                        #endregion
                        AllLoaded = true;
                    }

                    tabControl1.Enabled = true;
                    break;
                case "butBackSetCalib":
                    // Restores the backup made after touch calibration over /etc/.calib.sh; the
                    // restored file only takes effect after an OS reboot, which is offered next.
                    if (File.Exists($@"{ApplicationConfig.Instance.WorkDir}/ReserveCopies/.calib.sh"))
                    {
                        File.Copy($@"{ApplicationConfig.Instance.WorkDir}/ReserveCopies/.calib.sh", @"/etc/.calib.sh", true);
                        Logs.Main.Info("Восстановили последнюю удачную конфигурацию сенсорного экрана");
                        if (MessageBox.Show("Для того, чтобы старая конфигурация вступила в силу, нужно перезагрузить ОС.\nСделать это сейчас?",
                                            "Конфигурация изменена", MessageBoxButtons.YesNo,
                                            MessageBoxIcon.Question) == DialogResult.Yes)
                        {
                            Manager.Reboot();
                            MessageBox.Show("Компьютер перезагрузится через 10 секунд");
                        }
                    }
                    else
                        MessageBox.Show("Вы еще не создавали резервную копию настроек калибровки", "Резервная копия отсутствует", MessageBoxButtons.OK,
                                        MessageBoxIcon.Asterisk);

                    break;
                case "butOtherSettings":
                    // Opens the additional settings dialog modally with false as its constructor
                    // argument.
                    var addd = new AdditionalSettings(false);
                    addd.ShowDialog();
                    break;
                case "butRunLogBrowser":
                    Logs.Main.Info("Была попытка запустить обозреватель логов");
                    // The log browser is started through mono with WorkDir as the working
                    // directory, and only when LogBrowser.exe is there.
                    if (File.Exists(ApplicationConfig.Instance.WorkDir + "/LogBrowser.exe"))
                    {
                        Helper.SystemCommand("mono", "LogBrowser.exe", ApplicationConfig.Instance.WorkDir, false, false, null, out _, true);
                    }
                    else
                    {
                        MessageBox.Show("Программа LogBrowser.exe отсутствует на терминале", "ОТКАЗАНО", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }

                    break;
            }
        }

        /// <summary>
        /// Loads validator and coin settings before the loading chain starts, because the chain
        /// reads coin1.Settings to decide whether to look for a coin acceptor. A missing record
        /// leaves the setting null.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            #region Загружаем настройки
            try
            {
                validator1.Settings = TotalStorage.Instance.SettingsData.Load<ValidatorSettings>();
            }
            catch (ObjectNotFoundException)
            { }

            try
            {
                coin1.Settings = TotalStorage.Instance.SettingsData.Load<CoinSettings>();
            }
            catch (ObjectNotFoundException)
            { }

            #endregion
            // The chain starts on the thread pool so the form can finish showing; any exception
            // from Run is only logged as a warning.
            Task.Run(() =>
            {
                try
                {
                    Run();
                }
                catch (Exception ex)
                {
                    Logs.AppError.Warning(ex.ToString());
                }
            });

            // DVI direction switching is enabled when the check script exists.
            // RedirectDVIConnected turns it off again if the script prints "1".
            if (File.Exists("/home/scripts/chk_dvi.sh"))
            {
                Commons.ChDirectionEnabled = true;
                Helper.SystemCommand("sh", "/home/scripts/chk_dvi.sh", null, true, false, RedirectDVIConnected, out _, true);
            }
        }

        /// <summary>
        /// Called for each output line of chk_dvi.sh; only a line that is exactly "1" after
        /// trimming disables direction switching, and any other output leaves it enabled.
        /// </summary>
        private static void RedirectDVIConnected(object sender, DataReceivedEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.Data))
            {
                if (e.Data.Trim() == "1")
                {
                    Commons.ChDirectionEnabled = false;
                }
            }
        }

        private void Run()
        {
            // A new table is built on each run. Dictionary.Add throws on a repeated key, so each
            // printer name may appear only once.
            Commons.DictPrintWidth = new Dictionary<string, int>();
            Commons.DictPrintWidth.Add("Eclipse", 50);
            Commons.DictPrintWidth.Add("Raster", 48);
            Commons.DictPrintWidth.Add("VKP80", 54);
            Commons.DictPrintWidth.Add("VKP80_SX", 54);
            Commons.DictPrintWidth.Add("TUP900", 50);
            Commons.DictPrintWidth.Add("TTP2010", 40);
            Commons.DictPrintWidth.Add("TPL825", 60);
            Commons.DictPrintWidth.Add("TG2480", 54);
            Commons.DictPrintWidth.Add("PRN609", 40);
            Commons.DictPrintWidth.Add("PPU700", 64);
            Commons.DictPrintWidth.Add("KP_3B", 40);
            Commons.DictPrintWidth.Add("Hwasung", 40);
            Commons.DictPrintWidth.Add("FTP639", 72);
            Commons.DictPrintWidth.Add("CBM1000", 40);
            Commons.DictPrintWidth.Add("AV268", 40);
            Commons.DictPrintWidth.Add("FTP639_80", 48);
            Commons.DictPrintWidth.Add("TG1260", 42);

            // From here, Equipment's messages re-enter FillLoading; this subscription is what
            // carries the chain from one hardware step to the next.
            Equipment.Instance.HandlerMessage += FillLoading;
            SetProgress("Старт программы", 1);
            // Starts the chain by hand with the Settings step, which fills the tabs and begins the
            // modem search.
            FillLoading(TypeLoading.Settings, null);
        }

        /// <summary>
        /// Runs on the UI thread only. The progress bar's Maximum is 5, so pos must stay between 0
        /// and 5 or the Value setter throws. Each text is appended to the load log tab.
        /// </summary>
        private void ChangeProgress(string text, int pos)
        {
            progressBar.Value = pos;
            loading1.AddProcess(text);
        }

        /// <summary>
        /// Invoke blocks the calling thread until the UI thread has run ChangeProgress; called from
        /// the UI thread itself, it runs directly.
        /// </summary>
        private void SetProgress(string text, int pos)
        {
            Invoke(LoadingProgress, text, pos);
        }

        /// <summary>
        /// Handles every loading message from Equipment. async void lets the coin search be awaited
        /// without blocking the UI thread; exceptions after that await are not returned to any
        /// caller. Progress steps: 1 start, 2 modem search, 3 validator, 4 validator/coin result, 5
        /// printer.
        /// </summary>
        private async void FillLoading(TypeLoading typeLoading, params object[] values)
        {
            // Messages can come from Equipment's worker threads, so the call is replayed on the UI
            // thread and this invocation returns.
            if (InvokeRequired)
            {
                Invoke((Action)(() => FillLoading(typeLoading, values)));
                return;
            }
            var text = "";
            switch (typeLoading)
            {
                #region Модем
                case TypeLoading.Settings:
                    #region Сеть

                    {
                        // The terminal, network and card tabs are filled from configuration before
                        // any hardware search starts.
                        terminal1.FillSettings();
                        network1.FillSettings();
                        creditCard1.FillSettings();

                        if (text != "" && !AllLoaded)
                        {
                            SetProgress(text, 2);
                            SetProgress("Поиск модема", 2);
                        }
                        else if (!AllLoaded) SetProgress("Поиск модема", 2);

                        // For a mobile network connection, all PPP links are brought down with
                        // poff -a before the modem search; a failure is only logged.
                        if (ApplicationConfig.Instance.NetworkSettings != null &&
                            ApplicationConfig.Instance.NetworkSettings.Type == NetworkInterface.Mobile)
                        {
                            try
                            {
                                #region Остановили интернет
                                Helper.SystemCommand("poff", "-a", null, true, false, null, out var output, true);
                                output = null;
                                #endregion
                            }
                            catch (Exception ex)
                            {
                                Logs.Networking.Warning("Не могу отключиться от инета " + ex.Message);
                            }
                        }
                        // Searches for two modems only when the network settings ask for it;
                        // without network settings, a single modem is searched for.
                        if (ApplicationConfig.Instance.NetworkSettings != null)
                            Equipment.Instance.FindModems(ApplicationConfig.Instance.NetworkSettings.Use2modems);
                        else
                            Equipment.Instance.FindModems(false);
                    }

                    #endregion
                    break;
                case TypeLoading.Modem:
                    // No modems in the message means Equipment found none, so a Qualcomm modem is
                    // searched for by port. If one is found, its USB port becomes the connections
                    // modem port and both ports go to the network tab; otherwise the tab's modem
                    // list is cleared.
                    if (values == null || values.Length == 0)
                    {
                        string usbPort = null, sportPort = null;
                        Providers.Hardware.Modem.Modem.FindQualcomModem(out usbPort, out sportPort);

                        if (!String.IsNullOrEmpty(usbPort))
                        {
                            text = "Модем найден";
                            Connections.ModemPort = usbPort;
                            network1.SetQualcom(usbPort, sportPort);
                        }
                        else
                        {
                            text = "Модем не найден";
                            network1.Modems = null;
                        }
                        usbPort = null; sportPort = null;
                    }
                    else
                    {
                        text = "Модем найден";
                        // One value gives a one-modem list; any longer array is cut to its first
                        // two modems.
                        if (values.Length == 1)
                            network1.Modems = new[] {
                            values[0] as Providers.Hardware.Modem.Modem
                        };
                        else
                            network1.Modems = new[] {
                            values[0] as Providers.Hardware.Modem.Modem,
                            values[1] as Providers.Hardware.Modem.Modem
                        };

                        try
                        {
                            // The first modem's port becomes the connections port; a value that is
                            // not a Modem throws here and is only logged.
                            Connections.ModemPort = ((Providers.Hardware.Modem.Modem)values[0]).Port;
                        }
                        catch (Exception ex)
                        {
                            Logs.AppError.Warning(ex.Message);
                        }
                    }
                    // Asks Equipment for the stored validator settings, which return as a
                    // Validator message.
                    if (!AllLoaded)
                    {
                        Equipment.Instance.GetSettings(TypeLoading.Validator);
                        SetProgress(text + ". Поиск настроек купюроприемника", 3);
                    }
                    break;
                case TypeLoading.Balance:
                    network1.Balance(values);
                    break;
                // A bool is a bill acceptance state, not a loading step, and is handled before the
                // settings checks below.
                case TypeLoading.Validator:
                    // Equipment replies the start of bill acceptance as Validator too (the name the
                    // kiosk reads), with whether bills are accepted.
                    if (values != null && values[0] is bool)
                    {
                        validator1.State((bool)values[0]);
                        break;
                    }
                    // A non-null value is the stored validator settings, which InitValidator uses
                    // to open the device. Without them, a search runs over all ports.
                    if (values != null && values[0] != null)
                    {
                        text = "Настройки купюроприемника найдены. Пытаемся инициализировать купюроприемник";
                        InitValidator(values[0]);
                    }
                    else
                    {
                        text = "Настройки купюроприемника не найдены. Пытаемся найти купюроприемник";

                        // Collects the ports already used by the modems and passes them to
                        // FindValidator.
                        var portList = new List<string>();
                        if (Equipment.Instance.Modems != null)
                        {
                            for (byte i = 0; i < Equipment.Instance.Modems.Length; i++)
                            {
                                portList.Add(Equipment.Instance.Modems[i].Port);
                            }
                        }

                        Equipment.Instance.FindValidator(portList.ToArray());
                        if (!AllLoaded) SetProgress(text, 3);
                        portList = null;
                    }
                    // Chooses the next step: a coin acceptor search when coin settings exist and
                    // enable it, otherwise straight to the printer settings.
                    if (!AllLoaded)
                    {
                        if (coin1.Settings != null && coin1.Settings.UseCoinAcceptor)
                        {
                            // The coin search runs on the thread pool. The continuation resumes on
                            // the UI thread, so the coin tab can be updated directly.
                            var result = await Task.Run(() => Equipment.Instance.FindMicroCoin());

                            if (result)
                            {
                                // Builds the coin tab's settings from the detected device (port,
                                // category, serial, product code, baud rate, software version).
                                var coinSettings = new CoinSettings
                                {
                                    UseCoinAcceptor = true,
                                    Port = Equipment.Instance.CoinAcceptor.Port,
                                    Protocol = Equipment.Instance.CoinAcceptor.DeviceCategory.ToString(),
                                    Serial = Equipment.Instance.CoinAcceptor.SerialNumber.ToString(),
                                    CodeProduct = Equipment.Instance.CoinAcceptor.ProductCode,
                                    BaudRate = Equipment.Instance.CoinAcceptor.BaudRate,
                                    SoftwareVersion = Equipment.Instance.CoinAcceptor.SoftwareVersion
                                };
                                coin1.SetAcceptor = coinSettings;
                                text = "Монетоприемник инициализирован";
                                coinSettings = null;
                            }
                            else
                            {
                                text = "Монетоприемник не инициализирован";
                            }

                            // AllLoaded is checked again because the user may have stopped loading
                            // during the awaited search.
                            if (!AllLoaded)
                            {
                                Equipment.Instance.GetSettings(TypeLoading.Printer);
                                SetProgress(text, 4);
                            }
                        }
                        else
                        {
                            Equipment.Instance.GetSettings(TypeLoading.Printer);
                        }
                    }
                    break;
                // The result of a validator search: a BillValidator is stored in Equipment, and an
                // empty or null result is reported as not found. Either way the validator tab is
                // told the outcome with true as its second argument.
                case TypeLoading.Validate:
                    if (values != null && values.Length != 0 && values[0] != null)
                    {
                        text = "Купюроприемник найден.";
                        _billValidator = values[0] as BillValidator;
                        Equipment.Instance.Validator = _billValidator;
                    }
                    else
                        text = "Купюроприемник не найден.";

                    validator1.Validator(values[0] as BillValidator, true);
                    if (!AllLoaded) SetProgress(text, 4);
                    break;
                // Stored printer settings go to InitPrinter. Without them, loading ends here:
                // AllLoaded is set, a done message is shown and the tabs are enabled.
                case TypeLoading.Printer:
                    if (values != null && values[0] != null)
                    {
                        text = "Настройки принтера найдены. Пытаемся инициализировать принтер";
                        InitPrinter(values[0]);
                    }
                    else
                    {
                        text = "Настройки принтера не найдены";
                        if (!AllLoaded) SetProgress(text, 5);
                        AllLoaded = true;
                        DialogResult res1 = MessageBox.Show("Программа загружена, теперь вы можете с ней работать!", "ГОТОВО");
                        tabControl1.Enabled = true;
                    }
                    break;
                // The result of a printer search ends loading whether or not a printer was found.
                case TypeLoading.Print:
                    if (values != null && values.Length != 0 && values[0] != null)
                    {
                        text = "Принтер найден. Все загружено";
                        printer1.PrinterProperties(values[0] as Printer, "принтер найден");
                    }
                    else
                    {
                        text = "Принтер не найден. Конец загрузки";
                        printer1.PrinterProperties(null, "принтер не найден");
                    }
                    if (!AllLoaded) SetProgress(text, 5);
                    AllLoaded = true;
                    tabControl1.Enabled = true;
                    break;
                #endregion
                // The value is parsed with bool.Parse, so it must be the text "True" or "False".
                // Any other text throws. Equipment reports whether bills are still accepted after
                // the stop.
                case TypeLoading.StopReceiveBills:
                    if (values != null && values[0] != null)
                        validator1.State(bool.Parse(values[0].ToString()));
                    break;
                // Accepted and deliberately ignored.
                case TypeLoading.Inits:
                    break;
                // Coin open and close both parse the value as "True"/"False" text; the second
                // argument tells the coin tab which of the two events it was.
                case TypeLoading.CoinOpen:
                    if (values != null && values[0] != null)
                        coin1.State(bool.Parse(values[0].ToString()), true);
                    break;
                case TypeLoading.CoinClose:
                    if (values != null && values[0] != null)
                        coin1.State(bool.Parse(values[0].ToString()), false);
                    break;
            }
        }

        /// <summary>
        /// Finishes loading from stored printer settings. A missing name or port only shows which
        /// one is missing. Otherwise the printer class is looked up by the settings' Name and
        /// initialized. Every path ends with AllLoaded set, a done message and the tabs enabled.
        /// </summary>
        private void InitPrinter(object settings)
        {
            var printerSettings = settings as PrinterSettings;
            if (printerSettings.Name == null || String.IsNullOrEmpty(printerSettings.Port))
            {
                if (printerSettings.Name == null) SetProgress("Принтер не задан", 5);
                else if (String.IsNullOrEmpty(printerSettings.Port)) SetProgress("Порт принтера не задан", 5);
                var _res1 = MessageBox.Show("Программа загружена, теперь вы можете с ней работать!", "ГОТОВО");
                AllLoaded = true;
                tabControl1.Enabled = true;
            }
            else
            {
                // Matches the simple class name across every type in the Printer assembly.
                // SingleOrDefault throws if two types share the name, and this line is outside the
                // try below.
                var printerType = Assembly.GetAssembly(typeof(Printer)).GetTypes().SingleOrDefault(x => x.Name == printerSettings.Name);
                if (printerType != null)
                {
                    try
                    {
                        var printer = (Printer)Activator.CreateInstance(printerType);

                        // The printer's flag for printing without allowing is copied from the
                        // stored settings before Init, so it is in place during initialization.
                        printer.Settings.PrintWithoutAllowing = printerSettings.PrintSettings.PrintWithoutAllowing;
                        // Opens the printer on the stored port and speed with the medium font.
                        PrinterStatus p = printer.Init(printerSettings.Port, FontSize.Middle, printerSettings.SpeedPort);
                        // Paper out, paper warning, paper working, Ok and cover open count as a
                        // responding printer. Any other status only reports failure on the
                        // progress bar.
                        switch (p)
                        {
                            case PrinterStatus.PaperOut:
                            case PrinterStatus.PaperWarning:
                            case PrinterStatus.PaperWorking:
                            case PrinterStatus.Ok:
                            case PrinterStatus.CoverOpen:
                                break;
                            default:
                                {
                                    if (!AllLoaded) SetProgress("Принтер не инициализировался", 5);
                                }
                                break;
                        }

                        // Only the statuses listed here give the tab a status text and make this
                        // printer Equipment's printer; for any other status,
                        // Equipment.Instance.Printer is left as it was.
                        if (p == PrinterStatus.Ok || p == PrinterStatus.PaperWorking || p == PrinterStatus.PaperOut || p == PrinterStatus.PaperWarning || p == PrinterStatus.CoverOpen)
                        {
                            switch (p)
                            {
                                case PrinterStatus.Ok:
                                case PrinterStatus.PaperWorking:
                                    printer1.PrinterProperties(printer, "отличное");
                                    if (!AllLoaded) SetProgress("Принтер инициализировался. Все загружено", 5);
                                    break;
                                case PrinterStatus.PaperOut:
                                    printer1.PrinterProperties(printer, "нет бумаги");
                                    if (!AllLoaded) SetProgress("Принтер инициализировался. Нет бумаги.", 5);
                                    break;
                                case PrinterStatus.PaperWarning:
                                    printer1.PrinterProperties(printer, "заканчивается бумага");
                                    if (!AllLoaded) SetProgress("Принтер инициализировался. Бумага заканчивается. Все загружено", 5);
                                    break;
                                case PrinterStatus.CoverOpen:
                                    printer1.PrinterProperties(printer, "открыта крышка");
                                    if (!AllLoaded) SetProgress("Принтер инициализировался. Открыта крышка. Все загружено", 5);
                                    break;
                                case PrinterStatus.Timeout:
                                    break;
                            }
                            Equipment.Instance.Printer = printer;
                        }
                    }
                    catch (Exception x)
                    {
                        Logs.AppError.Warning(x.ToString());
                    }
                    finally
                    {
                        // Runs even when creation or Init threw, so the printer tab always shows
                        // the stored settings.
                        printer1.FillSettings(printerSettings);
                    }
                }
                // Reached even when no class matches the name, so loading still ends and the tabs
                // open.
                AllLoaded = true;
                var result = MessageBox.Show("Программа загружена, теперь вы можете с ней работать!", "ГОТОВО");
                tabControl1.Enabled = true;
            }
        }

        /// <summary>
        /// Tries to open the bill validator named by the stored settings' Protocol on their Port. A
        /// missing class or one of three "not found"-type results starts a port search instead, and
        /// the progress bar goes back to step 3.
        /// </summary>
        private void InitValidator(object settings)
        {
            var billValidatorSettings = settings as ValidatorSettings;

            validator1.Settings = billValidatorSettings;

            // The protocol name must equal a class name in the BillValidator assembly; as with
            // printers, a name shared by two types makes SingleOrDefault throw.
            var billValidatorType = Assembly.GetAssembly(typeof(BillValidator)).GetTypes().SingleOrDefault(x => x.Name == billValidatorSettings.Protocol);
            if (billValidatorType != null)
            {
                _billValidator = (BillValidator)Activator.CreateInstance(billValidatorType);
                EventType resultInit = _billValidator.Init(billValidatorSettings.Port, new[] { 1, 2, 5, 20, 50, 100, 200, 500 }, true);
                switch (resultInit)
                {
                    // No answer, an incorrect version or not found means the stored settings do
                    // not fit the hardware, so the modem ports are collected and a full validator
                    // search starts.
                    case EventType.E008ValidatorNoAnswer:
                    case EventType.E007ValidatorIncorrectVersion:
                    case EventType.E019ValidatorNotFound:
                        {
                            var portList = new List<string>();
                            if (Equipment.Instance.Modems != null)
                            {
                                for (byte i = 0; i < Equipment.Instance.Modems.Length; i++)
                                {
                                    portList.Add(Equipment.Instance.Modems[i].Port);
                                }
                            }

                            Equipment.Instance.FindValidator(portList.ToArray());
                            if (!AllLoaded) SetProgress("Купюроприемник не инициализировался. Поиск купюроприемника", 3);

                        }
                        break;
                    // Every other result is taken as usable: the validator tab is given the
                    // device, the progress text comes from TranslateStatus()[1], and the validator
                    // becomes Equipment's validator.
                    default:
                        {
                            validator1.Validator(_billValidator, false);

                            // The progress text names the next step the chain will take: the coin
                            // acceptor when it is enabled, otherwise the printer.
                            if (!AllLoaded)
                            {
                                if (coin1.Settings != null && coin1.Settings.UseCoinAcceptor)
                                    SetProgress(BillValidator.TranslateStatus()[1] + ". Поиск монетоприемника", 4);
                                else SetProgress(BillValidator.TranslateStatus()[1] + ". Поиск настроек принтера", 4);
                            }

                            Equipment.Instance.Validator = _billValidator;
                        }
                        break;
                }
                // True only when the default branch above made this new instance Equipment's
                // validator; after the search fallback it is false.
                validator1.ResultInitDevice(Equipment.Instance.Validator == _billValidator);
            }
            else
            {
                var portList = new List<string>();
                if (Equipment.Instance.Modems != null)
                {
                    for (byte i = 0; i < Equipment.Instance.Modems.Length; i++)
                    {
                        portList.Add(Equipment.Instance.Modems[i].Port);
                    }
                }

                Equipment.Instance.FindValidator(portList.ToArray());
                if (!AllLoaded) SetProgress("Купюроприемник не инициализировался. Поиск купюроприемника", 3);
            }
        }

        /// <summary>
        /// Clears the load log when the validator tab starts its own search, so the log shows only
        /// that search.
        /// </summary>
        private void validator1_OnFindValidator()
        {
            loading1.Clear();
        }

        /// <summary>
        /// Starts a tab's work when it is selected. The network tab is initialized on entry, and
        /// any other tab calls network1.GiveUp to stop it.
        /// </summary>
        private void tabControl1_SelectedIndexChanged(object sender, EventArgs e)
        {
            var tab = sender as TabControl;
            // Cases match the visible tab captions, so changing a tab's Text in the designer
            // changes which case runs.
            switch (tab.SelectedTab.Text)
            {
                case "Сеть":
                    {
                        network1.Initialize();
                    }
                    break;
                case "Принтер":
                    {
                        network1.GiveUp();
                        printer1.Initialize();
                    }
                    break;
                case "Подключения":
                    {
                        network1.GiveUp();
                        connections1.Initialize();
                    }
                    break;
                default:
                    {
                        network1.GiveUp();
                    }
                    break;
            }
        }

        /// <summary>
        /// Called from Save. A task is queued only when the POS terminal was on at startup and is
        /// now off; the other settings are stored and logged each time.
        /// </summary>
        private void SaveOtherSettings()
        {
            // Queues a stored task that calls DepositedSending's "DepositedChangePosStatus" with
            // no arguments when POS use was switched off.
            if (_posWasUsed && !ApplicationConfig.Instance.PosSettings.UsePosTerminal)
                TotalStorage.Instance.TaskData.Store(DepositionTask.CreateObject<DepositedSending>(DepositedSending.Instance, "DepositedChangePosStatus", Array.Empty<object>(), TaskType.Unknown, String.Empty));
            TotalStorage.Instance.SettingsData.Store(ApplicationConfig.Instance.OtherSettings);
            Logs.Main.Info(ApplicationConfig.Instance.OtherSettings.ToString());
        }
    }
}
