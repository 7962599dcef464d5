/*
 * Loads the terminal's extra options from ApplicationConfig.Instance.OtherSettings into the
 * dialog's controls on Load, lets the operator edit them, and writes them back only when the Ok
 * button runs Save; Cancel closes without writing them, though the log-cleaning dialog stores its
 * result straight into the config. The constructor enables OS-dependent options, reads the boot
 * loader config, may start a background thread that flashes the modem watchdog checkbox, and
 * shrinks the layout on low-resolution screens. Every button shares one Click handler that first
 * stops that thread and then dispatches on the control's Name. Some checkboxes open sub-dialogs or
 * enable group boxes, and the scroll bar slides the inner panel that holds most controls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Terminal.Config.UserControls;
using Terminal.Entities;
using Point = System.Drawing.Point;
using Terminal.Providers;
using Terminal.Service.Loging;
using Terminal.Service.Settings;


namespace Terminal.Config
{
    public partial class AdditionalSettings : Form
    {
        /// <summary>
        /// Set only when the constructor gets animateButton = true and null otherwise, so every
        /// handler checks for null before interrupting it.
        /// </summary>
        private readonly Thread _thread;

        public AdditionalSettings(bool animateButton)
        {
            InitializeComponent();

            // The power-off and screen-direction checkboxes are disabled by default; any OS value
            // except "arm" enables power-off, and direction also needs the check script to exist
            // and Commons.ChDirectionEnabled to be true.
            if (ApplicationConfig.Instance.OS != "arm")
            {
                cbPowerOff.Enabled = true;

                if (File.Exists("/home/scripts/chk_dvi.sh") && Commons.ChDirectionEnabled) cbDirection.Enabled = true;
            }

            // The fsck box is ticked only if a "MENU LABEL fsck" line comes before any "MENU LABEL
            // Arch Linux" line. For example, with the Arch Linux entry first and fsck second,
            // archLinux is already true when fsck is reached, so the box stays unticked.
            if (ApplicationConfig.Instance.OS.Contains("Arch-3") ||
                ApplicationConfig.Instance.OS.Contains("Arch-4"))
            {
                var archLinux = false;

                using (var sr = new StreamReader("/boot/syslinux/syslinux.cfg"))
                {
                    while (true)
                    {
                        var line = sr.ReadLine();

                        // ReadLine returns null at end of file, which ends the scan when no fsck
                        // entry exists.
                        if (line == null) break;
                        if (line.Contains("MENU LABEL fsck"))
                        {
                            if (!archLinux) cbBootConfig.Checked = true;
                            break;
                        }

                        // Tested after the fsck check, so a line holding both labels counts as
                        // fsck first.
                        if (line.Contains("MENU LABEL Arch Linux")) archLinux = true;
                    }
                }
            }

            // The thread waits 2 s, then toggles the watchdog checkbox colour every 500 ms until
            // Interrupt raises ThreadInterruptedException inside Sleep. If that leaves it Blue,
            // one more toggle turns it Black, so the checkbox does not stay highlighted.
            if (animateButton)
            {
                _thread = new Thread(() =>
                {
                    try
                    {
                        Thread.Sleep(2000);

                        while (true)
                        {
                            Thread.Sleep(500);
                            AnimateButton();
                        }
                    }
                    catch (ThreadInterruptedException)
                    {
                        try
                        {
                            if (cbUseMw.ForeColor == Color.Blue) AnimateButton();
                        }
                        catch (Exception)
                        {
                        }
                    }
                    catch (Exception)
                    {
                    }
                })
                {
                    // A background thread does not keep the process alive after the dialog is
                    // gone.
                    IsBackground = true,
                    Name = "Button animation"
                };

                _thread.Start();
            }

            // The form is scaled to 80% width and 70% height, then fonts are shrunk separately,
            // because Scale changes control bounds but not these explicit font sizes.
            if (Commons.IsLowResolution)
            {
                Scale(new SizeF(0.8f, 0.7f));

                foreach (Control control in Controls)
                {
                    ScaleControl(control);
                }
            }
        }

        /// <summary>
        /// Walks the whole control tree depth-first. Only text-showing controls get a new font:
        /// TextBox to 60% and the rest to 70%, so the 24 pt banner box becomes 14.4 pt and a 12 pt
        /// label 8.4 pt. Containers such as panels, group boxes and Spin keep their own font, but
        /// their child controls are still visited.
        /// </summary>
        private void ScaleControl(Control control)
        {
            if (control is Button || control is CheckBox || control is Label || control is TextBox ||
                control is RadioButton || control is ListBox)
            {
                var name = control.Font.Name;
                var size = control.Font.Size;
                var style = control.Font.Style;
                var charSet = control.Font.GdiCharSet;

                if (control is TextBox)
                    control.Font = new Font(name, size * 0.6f, style, GraphicsUnit.Point, charSet);
                else
                    control.Font = new Font(name, size * 0.7f, style, GraphicsUnit.Point, charSet);
            }

            foreach (Control control2 in control.Controls)
            {
                ScaleControl(control2);
            }
        }

        /// <summary>
        /// Called from the animation thread, so it re-enters itself on the UI thread through
        /// Invoke. Black turns Blue and any other colour turns Black, so the first toggle from the
        /// designer's ControlText gives Black only if that colour equals Color.Black.
        /// </summary>
        private void AnimateButton()
        {
            if (InvokeRequired) Invoke(new Action(AnimateButton));
            else
                cbUseMw.ForeColor = cbUseMw.ForeColor == Color.Black ? Color.Blue : Color.Black;
        }

        /// <summary>
        /// Copies the stored settings into the controls. Programmatic Checked changes raise
        /// CheckedChanged but not Click, so the screensaver group follows its checkbox here while
        /// the watchdog group has to be enabled by hand below.
        /// </summary>
        private void AdditionalSettings_Load(object sender, EventArgs e)
        {
            // The reboot spin is enabled exactly when its checkbox is ticked, the same link
            // chScreen_CheckedChanged keeps later.
            cbScreen.Checked =
                spinRebootViaTouch.Enabled = ApplicationConfig.Instance.OtherSettings.NeedCheckTouch;
            cbStopTouchControl.Checked = ApplicationConfig.Instance.OtherSettings.DontSendEventAboutTouchError;

            // A stored value of 0 keeps the designer default of 10 hours.
            if (ApplicationConfig.Instance.OtherSettings.HoursWithoutMouseMoving > 0)
                spinRebootViaTouch.Value = ApplicationConfig.Instance.OtherSettings.HoursWithoutMouseMoving;

            cbDirection.Checked = ApplicationConfig.Instance.OtherSettings.NeedCheckDirection;
            cbCheckBoxUseStrongIncass.Checked = ApplicationConfig.Instance.OtherSettings.UseStrongIncass;
            cbPrintWishes.Checked = ApplicationConfig.Instance.OtherSettings.PrintWishes;
            cbRebootIsteadRestart.Checked = ApplicationConfig.Instance.OtherSettings.RebootInsteadRestart;
            cbUseScreenSaver.Checked = ApplicationConfig.Instance.OtherSettings.UseScreenSaver;
            cbButSendChequeOnMiddle.Checked = ApplicationConfig.Instance.OtherSettings.ButSendChequeOnMiddle;
            cbNotReportStat.Checked = ApplicationConfig.Instance.OtherSettings.DontSendReportStat;
            cbBlockWithoutNetwork.Checked = ApplicationConfig.Instance.OtherSettings.BlockWithoutNetwork;
            cbDontOfferAddToPersonal.Checked = ApplicationConfig.Instance.OtherSettings.DontOfferAddPaymentToPersonal;
            cbTwoDisplays.Checked = ApplicationConfig.Instance.OtherSettings.TwoDisplays;
            cbUseCoffee.Checked = ApplicationConfig.Instance.OtherSettings.UseCoffee;

            spinSsDuration.Value = ApplicationConfig.Instance.OtherSettings.SsSlideDuration;
            spinTimeRest.Value = ApplicationConfig.Instance.OtherSettings.SsTimeRest;
            spinTimeWithoutActivity.Value = ApplicationConfig.Instance.OtherSettings.SsTimeWithoutActivity;
            spinEncashCheques.Value = ApplicationConfig.Instance.OtherSettings.EncashmentChequesCount;

            // Only the exact value "shutdown" ticks the box; null or any other text leaves it
            // unticked, which Save writes back as "poweroff".
            if (!string.IsNullOrEmpty(ApplicationConfig.Instance.OtherSettings.WayShutdown) &&
                ApplicationConfig.Instance.OtherSettings.WayShutdown == "shutdown")
                cbPowerOff.Checked = true;

            // Stored values below 15 keep the designer text "80", which matches the minimum
            // enforced in TextBox_MouseClick.
            if (ApplicationConfig.Instance.OtherSettings.IntervalChangeBanner >= 15)
                tbBannerInterval.Text = ApplicationConfig.Instance.OtherSettings.IntervalChangeBanner.ToString();

            // Only 1..5 is copied because that is the track bar's range, and a value outside it
            // would throw; anything else keeps 1.
            if (ApplicationConfig.Instance.OtherSettings.AssetsLoadingSpeed > 0 &&
                ApplicationConfig.Instance.OtherSettings.AssetsLoadingSpeed < 6)
                trackBar1.Value = ApplicationConfig.Instance.OtherSettings.AssetsLoadingSpeed;

            // A non-null manager object is what marks the modem watchdog as in use. Save sets it
            // to null when the box is unticked.
            if (ApplicationConfig.Instance.OtherSettings.ModemWatchdogManager != null)
            {
                cbUseMw.Checked = true;
                groupBoxMw.Enabled = true;
                // Ticking the serial button unticks the sound button in the same group box, so
                // RbSoundW_CheckedChanged enables the duration controls.
                if (ApplicationConfig.Instance.OtherSettings.ModemWatchdogManager.WT == WatchdogType.Serial)
                    rbSerialW.Checked = true;
                spinExecuteMomentMw.Value = ApplicationConfig.Instance.OtherSettings.ModemWatchdogManager.UsingMoment;
                spinDurationDisconnectingMw.Value = ApplicationConfig.Instance.OtherSettings.ModemWatchdogManager.Duration;
            }

            cbCheckActivityOnMoneyPages.Checked = ApplicationConfig.Instance.OtherSettings.ShowMbExpiredTimeOnMoneyPages;
            cbCheckActivityOnEditDetailsPages.Checked = ApplicationConfig.Instance.OtherSettings.ShowMbExpiredTimeOnEditDetailsPages;
            cbUseHibernationInstead.Checked = ApplicationConfig.Instance.OtherSettings.UseHibernationInsteadShutdown;
            cbAdaptToResolution.Checked = ApplicationConfig.Instance.OtherSettings.AdaptToResolution;
        }

        /// <summary>
        /// Shared by two checkboxes and dispatched on their designer Name, so renaming either
        /// control silently stops its toggle.
        /// </summary>
        private void chScreen_CheckedChanged(object sender, EventArgs e)
        {
            var ch = sender as CheckBox;
            switch (ch.Name)
            {
                case "cbUseScreenSaver":
                    groupBoxSs.Enabled = cbUseScreenSaver.Checked;
                    break;
                case "cbScreen":
                    spinRebootViaTouch.Enabled = cbScreen.Checked;
                    break;
            }
        }

        /// <summary>
        /// Runs only on a user click. Ticking asks xrandr for outputs and counts lines containing "
        /// connected ", with spaces, so "HDMI-1 connected" counts and "VGA-1 disconnected" does
        /// not. Fewer than two displays unticks the box with an error. Otherwise lxrandr runs on a
        /// worker thread, awaited so the UI stays responsive, and then the TwoDisplays dialog
        /// opens. Unticking does nothing here.
        /// </summary>
        private async void CbTwoDisplays_Clicked(object sender, EventArgs e)
        {
            try
            {
                if (cbTwoDisplays.Checked)
                {
                    List<string> data = new List<string>(2);
                    byte countDisplays = 0;

                    Helper.SystemCommand("xrandr", null, null, true, false,
                        (sender2, args) =>
                        {
                            if (string.IsNullOrEmpty(args.Data)) return;

                            if (args.Data.Contains(" connected "))
                            {
                                countDisplays++;
                            }

                            data.Add(args.Data);
                        }, out _, true);

                    // countDisplays is read right after SystemCommand returns, so it reflects only
                    // the lines the callback has received by then.
                    switch (countDisplays)
                    {
                        case 0:
                            MessageBox.Show(
                                "Не обнаружено дисплеев. Обратитесь к системному администратору за поддержкой",
                                "ОТКАЗАНО", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            cbTwoDisplays.Checked = false;
                            break;
                        case 1:
                            MessageBox.Show(
                                "Обнаружен только один дисплей",
                                "ОТКАЗАНО", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            cbTwoDisplays.Checked = false;
                            break;
                        default:
                            await Task.Run(() =>
                            {
                                try
                                {
                                    Helper.SystemCommand("lxrandr", null, null, true, false, null, out _, true);
                                }
                                catch (Exception)
                                {
                                }
                            });

                            using (var twoDisplays = new TwoDisplays())
                            {
                                twoDisplays.ShowDialog();
                            }

                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // This is an async void handler, so failures are logged here instead of reaching
                // the caller.
                Logs.AppError.Warning(ex.ToString());
            }
        }

        /// <summary>
        /// The coffee dialog opens only when the box becomes ticked; unticking just changes the
        /// value Save stores.
        /// </summary>
        private void CbUseCoffee_Click(object sender, EventArgs e)
        {
            if (cbUseCoffee.Checked)
            {
                CoffeeForm cf = new CoffeeForm();
                cf.ShowDialog();
                cf.Dispose();
            }
        }

        /// <summary>
        /// The first click on the watchdog box stops its flashing. Ticking shows a hardware notice
        /// and enables the watchdog group.
        /// </summary>
        private void CbUseMw_Click(object sender, EventArgs e)
        {
            if (_thread != null && _thread.IsAlive) _thread.Interrupt();

            if (cbUseMw.Checked)
            {
                MessageBox.Show("Для использования данной опции терминал должен быть оборудован специальным устройством", "Информация",
                    MessageBoxButtons.OK);
                groupBoxMw.Enabled = true;
            }
            else groupBoxMw.Enabled = false;
        }

        /// <summary>
        /// The reset-duration spin and its label apply only to the serial (USB) type, so they are
        /// disabled while the sound output is chosen. Only rbSoundW is wired, which works because
        /// the two radio buttons share a group box.
        /// </summary>
        private void RbSoundW_CheckedChanged(object sender, EventArgs e)
        {
            if (rbSoundW.Checked)
            {
                label8.Enabled = false;
                spinDurationDisconnectingMw.Enabled = false;
            }
            else
            {
                label8.Enabled = true;
                spinDurationDisconnectingMw.Enabled = true;
            }
        }

        /// <summary>
        /// Opens the on-screen KeyBoard with the current text and the box's Tag as prompt. For the
        /// banner box, text longer than 6 characters, text that is not an integer, or a value below
        /// 15 is rejected and the old text kept. So "10" warns, "abc" warns, and "120" is accepted,
        /// which keeps the text that Save parses within 15..999999.
        /// </summary>
        private void TextBox_MouseClick(object sender, MouseEventArgs e)
        {
            var tb = sender as TextBox;
            var keyBoard = new KeyBoard(tb.Text, tb.Tag as string);

            if (keyBoard.ShowDialog() == DialogResult.OK)
            {
                var text = keyBoard.GetText();

                if (sender == tbBannerInterval)
                {
                    var t = 0;

                    if (text.Length > 6)
                    {
                        MessageBox.Show("Слишком длинная строка", "Внимание!", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    else
                    {
                        if (int.TryParse(text, out t))
                        {
                            if (t < 15)
                            {
                                MessageBox.Show("Значение интервала смены фреймов не должно быть меньше 15 миллисекунд", "Внимание!", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            }
                            else tb.Text = text;
                        }
                        else
                        {
                            MessageBox.Show("Введите числовое значение", "Внимание!", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Every button lands here. The animation thread is interrupted and given 300 ms to handle
        /// it before the dialog acts, so it stops touching the form first.
        /// </summary>
        private void Button_Click(object sender, EventArgs e)
        {
            if (_thread != null && _thread.IsAlive)
            {
                _thread.Interrupt();
                Thread.Sleep(300);
            }

            var bt = sender as Button;
            switch (bt.Name)
            {
                // Closes without Save, so edits made in this dialog are not written to the config.
                case "butCancel":
                    Close();
                    Dispose();
                    break;
                // Save runs before Close so the controls are still readable.
                case "butOk":
                    Save();
                    Close();
                    Dispose();
                    break;
                case "buttonInfo1":
                    MessageBox.Show(
                        "Чем чаще будут меняться слайды, тем больше записей о их показе будет в БД. И следовательно может понадобится лучшего качества интернет для транспортировки этих записей на сервер",
                        "Внимание");
                    break;
                case "butAboutModemWatchdog":
                    using (var aboutWatchdog = new AboutWatchdog())
                    {
                        aboutWatchdog.ShowDialog();
                    }

                    break;
                case "butTestWatchdog":
                    var watchdogTester = new WatchdogTester();
                    watchdogTester.ShowDialog();
                    watchdogTester.Dispose();
                    break;
                case "butInfoAboutSpeedLoading":
                    MessageBox.Show(
                        "Ресурсы загружаются один раз при старте програмы.\nЧем больше скорость вы настроете, тем больше файлов будет загружаться за одну отрисовку программы.Следовательно FPS будет меньше (в меньшей степени влияет видеокарта, в большей - жесткий диск) и вы можете испытывать трудности в нажатии кнопок программы в момент загрузки программы",
                        "ИНФОРМАЦИЯ", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    break;
                // Bounds checks keep the track bar inside 1..5, because setting Value outside
                // Minimum or Maximum throws ArgumentOutOfRangeException.
                case "butReduceSpeed":
                    if (trackBar1.Value > 1) trackBar1.Value--;
                    break;
                case "butIncreaseSpeed":
                    if (trackBar1.Value < 5) trackBar1.Value++;
                    break;
                // The clean-logs result goes into the config immediately, so it stays even if the
                // dialog is later cancelled.
                case "buttonCleanLogs":
                    var cl = new CleanLogs();
                    if (cl.ShowDialog() == DialogResult.OK) ApplicationConfig.Instance.OtherSettings.LogsCleaning = cl.GetData();
                    cl.Dispose();
                    break;
                case "butNotStandardTouchScreen":
                    using (var fd = new NotStandardTouchScreen())
                    {
                        fd.ShowDialog();
                    }
                    break;
            }
        }

        /// <summary>
        /// Mirrors AdditionalSettings_Load in reverse, copying each control's state into
        /// ApplicationConfig.Instance.OtherSettings.
        /// </summary>
        private void Save()
        {
            ApplicationConfig.Instance.OtherSettings.NeedCheckTouch = cbScreen.Checked;
            ApplicationConfig.Instance.OtherSettings.HoursWithoutMouseMoving = spinRebootViaTouch.Value;
            ApplicationConfig.Instance.OtherSettings.NeedCheckDirection = cbDirection.Checked;
            ApplicationConfig.Instance.OtherSettings.UseStrongIncass = cbCheckBoxUseStrongIncass.Checked;
            ApplicationConfig.Instance.OtherSettings.WayShutdown = cbPowerOff.Checked ? "shutdown" : "poweroff";
            // uint.Parse relies on the banner text being the designer value, a value loaded from
            // config, or one accepted by TextBox_MouseClick.
            ApplicationConfig.Instance.OtherSettings.IntervalChangeBanner = uint.Parse(tbBannerInterval.Text);
            ApplicationConfig.Instance.OtherSettings.PrintWishes = cbPrintWishes.Checked;
            ApplicationConfig.Instance.OtherSettings.RebootInsteadRestart = cbRebootIsteadRestart.Checked;

            ApplicationConfig.Instance.OtherSettings.SsSlideDuration = spinSsDuration.Value;
            ApplicationConfig.Instance.OtherSettings.SsTimeRest = spinTimeRest.Value;
            ApplicationConfig.Instance.OtherSettings.SsTimeWithoutActivity = spinTimeWithoutActivity.Value;

            ApplicationConfig.Instance.OtherSettings.UseScreenSaver = cbUseScreenSaver.Checked;
            ApplicationConfig.Instance.OtherSettings.ButSendChequeOnMiddle = cbButSendChequeOnMiddle.Checked;
            ApplicationConfig.Instance.OtherSettings.DontSendReportStat = cbNotReportStat.Checked;
            ApplicationConfig.Instance.OtherSettings.BlockWithoutNetwork = cbBlockWithoutNetwork.Checked;
            ApplicationConfig.Instance.OtherSettings.DontOfferAddPaymentToPersonal = cbDontOfferAddToPersonal.Checked;
            ApplicationConfig.Instance.OtherSettings.TwoDisplays = cbTwoDisplays.Checked;
            // The byte casts fit because the track bar is limited to 1..5 and the cheque spin to
            // 1..10.
            ApplicationConfig.Instance.OtherSettings.AssetsLoadingSpeed = (byte) trackBar1.Value;
            ApplicationConfig.Instance.OtherSettings.EncashmentChequesCount = (byte) spinEncashCheques.Value;
            ApplicationConfig.Instance.OtherSettings.DontSendEventAboutTouchError = cbStopTouchControl.Checked;

            // A new manager replaces any previous one on each save. The duration is stored even
            // for the sound type, where its spin is disabled and keeps its last value.
            if (cbUseMw.Checked)
            {
                ApplicationConfig.Instance.OtherSettings.ModemWatchdogManager = new ModemWatchdogManager();
                ApplicationConfig.Instance.OtherSettings.ModemWatchdogManager.WT = rbSoundW.Checked
                    ? WatchdogType.Sound
                    : WatchdogType.Serial;

                ApplicationConfig.Instance.OtherSettings.ModemWatchdogManager.Duration =
                    (byte) spinDurationDisconnectingMw.Value;

                ApplicationConfig.Instance.OtherSettings.ModemWatchdogManager.UsingMoment =
                    (byte) spinExecuteMomentMw.Value;
            }
            else ApplicationConfig.Instance.OtherSettings.ModemWatchdogManager = null;

            ApplicationConfig.Instance.OtherSettings.ShowMbExpiredTimeOnMoneyPages =
                cbCheckActivityOnMoneyPages.Checked;
            ApplicationConfig.Instance.OtherSettings.ShowMbExpiredTimeOnEditDetailsPages =
                cbCheckActivityOnEditDetailsPages.Checked;

            ApplicationConfig.Instance.OtherSettings.UseCoffee = cbUseCoffee.Checked;
            ApplicationConfig.Instance.OtherSettings.UseHibernationInsteadShutdown =
                cbUseHibernationInstead.Checked;
            ApplicationConfig.Instance.OtherSettings.AdaptToResolution = cbAdaptToResolution.Checked;
        }

        /// <summary>
        /// The panel moves up by the scroll value; for example, NewValue 100 puts its top at y =
        /// -100. Maximum is the panel height minus 780, which is 220 for the designer's 1000-pixel
        /// panel.
        /// </summary>
        private void ScrollBar_Scroll(object sender, ScrollEventArgs e)
        {
            panel.Location = new Point(1, e.NewValue * -1);
        }

        /// <summary>
        /// Only shows advice when the box is ticked; Save stores the choice whatever the answer.
        /// </summary>
        private void CbAdaptToResolutionOnClick(object sender, EventArgs e)
        {
            if (cbAdaptToResolution.Checked)
                MessageBox.Show(
                    "Так как программа и все провайдерские логотипы созданны для разрешения экрана 1280х1024 и масштабирование окна программы приведут к потере качества изображения (особенно логотипов), то рекомендуется использовать эту опцию только в 2-х случаях:\n1. если не удалось настроить разрешение екрана 1280x1024\n2. если ваш екран не имеет соотношение сторон 4:3 и 5:4",
                    "СОВЕТ", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
