using System;
using System.Drawing;
using System.Windows.Forms;
using Terminal.Config.UserControls;






namespace Terminal.Config
{
    partial class AdditionalSettings
    {
        private System.ComponentModel.IContainer components = null;

        private Label label1;
        private Label label2;
        private Label label3;
        private Label label4;
        private Label label5;
        private Label label6;
        private Label label7;
        private Label label8;
        private Label label9;
        private Label label10;

        private RadioButton rbSoundW;
        private RadioButton rbSerialW;

        private TextBox tbBannerInterval;

        private CheckBox cbPowerOff;
        private CheckBox cbPrintWishes;
        private CheckBox cbScreen;
        private CheckBox cbDirection;
        private CheckBox cbCheckBoxUseStrongIncass;
        private CheckBox cbRebootIsteadRestart;
        private CheckBox cbUseScreenSaver;
        private CheckBox cbButSendChequeOnMiddle;
        private CheckBox cbBootConfig;
        private CheckBox cbNotReportStat;
        private CheckBox cbUseMw;
        private CheckBox cbBlockWithoutNetwork;
        private CheckBox cbDontOfferAddToPersonal;
        private CheckBox cbTwoDisplays;
        private CheckBox cbStopTouchControl;
        private CheckBox cbCheckActivityOnMoneyPages;
        private CheckBox cbCheckActivityOnEditDetailsPages;
        private CheckBox cbUseCoffee;
        private CheckBox cbUseHibernationInstead;
        private CheckBox cbAdaptToResolution;


        private Button butCancel;
        private Button butOk;
        private Button buttonInfo1;
        private Button butTestWatchdog;
        private Button butAboutModemWatchdog;
        private Button butInfoAboutSpeedLoading;
        private Button butIncreaseSpeed;
        private Button butReduceSpeed;
        private Button buttonCleanLogs;
        private Button butNotStandardTouchScreen;

        private GroupBox groupBoxSs;
        private GroupBox groupBoxMw;
        private GroupBox groupBoxTypeW;

        private Spin spinTimeRest;
        private Spin spinRebootViaTouch;
        private Spin spinTimeWithoutActivity;
        private Spin spinSsDuration;
        private Spin spinExecuteMomentMw;
        private Spin spinDurationDisconnectingMw;
        private Spin spinEncashCheques;

        private TrackBar trackBar1;
        private Panel panel;
        
        private VScrollBar scrollBar;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            tbBannerInterval = new TextBox();
            rbSoundW = new RadioButton();
            rbSerialW = new RadioButton();
            cbPowerOff = new CheckBox();
            cbScreen = new CheckBox();
            cbDirection = new CheckBox();
            cbCheckBoxUseStrongIncass = new CheckBox();
            cbPrintWishes = new CheckBox();
            cbUseScreenSaver = new CheckBox();
            cbButSendChequeOnMiddle = new CheckBox();
            cbRebootIsteadRestart = new CheckBox();
            cbBootConfig = new CheckBox();
            cbUseMw = new CheckBox();
            cbBlockWithoutNetwork = new CheckBox();
            cbDontOfferAddToPersonal = new CheckBox();
            cbNotReportStat = new CheckBox();
            cbTwoDisplays = new CheckBox();
            cbStopTouchControl = new CheckBox();
            cbCheckActivityOnMoneyPages = new CheckBox();
            cbCheckActivityOnEditDetailsPages = new CheckBox();
            cbUseCoffee = new CheckBox();
            cbUseHibernationInstead = new CheckBox();
            cbAdaptToResolution = new CheckBox();
            butInfoAboutSpeedLoading = new Button();
            butCancel = new Button();
            butOk = new Button();
            butIncreaseSpeed = new Button();
            butReduceSpeed = new Button();
            butAboutModemWatchdog = new Button();
            buttonCleanLogs = new Button();
            butNotStandardTouchScreen = new Button();
            groupBoxSs = new GroupBox();
            buttonInfo1 = new Button();
            spinTimeRest = new Spin();
            spinRebootViaTouch = new Spin();
            spinTimeWithoutActivity = new Spin();
            spinSsDuration = new Spin();
            label1 = new Label();
            label2 = new Label();
            label3 = new Label();
            label4 = new Label();
            label5 = new Label();
            label6 = new Label();
            label7 = new Label();
            label8 = new Label();
            label9 = new Label();
            label10 = new Label();
            groupBoxMw = new GroupBox();
            butTestWatchdog = new Button();
            groupBoxTypeW = new GroupBox();
            spinExecuteMomentMw = new Spin();
            spinDurationDisconnectingMw = new Spin();
            spinEncashCheques = new Spin();
            groupBoxSs.SuspendLayout();
            groupBoxMw.SuspendLayout();
            groupBoxTypeW.SuspendLayout();
            trackBar1 = new TrackBar();
            panel = new Panel();
            panel.SuspendLayout();
            scrollBar = new VScrollBar();
            SuspendLayout();
            // 
            // tbBannerInterval
            // 
            tbBannerInterval.Font = new Font("Arial", 24F);
            tbBannerInterval.Location = new Point(850, 15);
            tbBannerInterval.Name = "tbBannerInterval";
            tbBannerInterval.Size = new Size(100, 44);
            tbBannerInterval.TabIndex = 0;
            tbBannerInterval.Tag = "Интервал смены фреймов баннера, мс (15-999999)";
            tbBannerInterval.Text = "80";
            tbBannerInterval.MouseClick += new MouseEventHandler(TextBox_MouseClick);
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.ForeColor = SystemColors.ControlText;
            label1.Location = new Point(565, 27);
            label1.Name = "label1";
            label1.Size = new Size(300, 30);
            label1.TabIndex = 0;
            label1.Text = "Интервал перерисовки баннера, мс";
            // 
            // rbSoundW
            // 
            rbSoundW.AutoSize = true;
            rbSoundW.Checked = true;
            rbSoundW.ForeColor = SystemColors.ControlText;
            rbSoundW.Location = new Point(10, 23);
            rbSoundW.Name = "rbSoundW";
            rbSoundW.Size = new Size(125, 24);
            rbSoundW.TabIndex = 0;
            rbSoundW.TabStop = true;
            rbSoundW.Text = "Аудио выход";
            rbSoundW.UseVisualStyleBackColor = true;
            rbSoundW.CheckedChanged += new EventHandler(RbSoundW_CheckedChanged);
            // 
            // rbSerialW
            // 
            rbSerialW.AutoSize = true;
            rbSerialW.ForeColor = SystemColors.ControlText;
            rbSerialW.Location = new Point(10, 63);
            rbSerialW.Name = "rbSerialW";
            rbSerialW.Size = new Size(102, 24);
            rbSerialW.TabIndex = 0;
            rbSerialW.TabStop = true;
            rbSerialW.Text = "USB-порт";
            rbSerialW.UseVisualStyleBackColor = true;
            // 
            // cbPowerOff
            // 
            cbPowerOff.AutoSize = true;
            cbPowerOff.Enabled = false;
            cbPowerOff.ForeColor = SystemColors.ControlText;
            cbPowerOff.Location = new Point(13, 13);
            cbPowerOff.Name = "cbPowerOff";
            cbPowerOff.Size = new Size(396, 24);
            cbPowerOff.TabIndex = 0;
            cbPowerOff.Text = "Выключать с помощью команды 'shutdown -Ph 0'";
            cbPowerOff.TextAlign = ContentAlignment.MiddleCenter;
            cbPowerOff.UseVisualStyleBackColor = true;
            // 
            // cbScreen
            // 
            cbScreen.AutoSize = true;
            cbScreen.ForeColor = SystemColors.ControlText;
            cbScreen.Location = new Point(13, 140);
            cbScreen.Name = "cbScreen";
            cbScreen.Size = new Size(236, 24);
            cbScreen.TabIndex = 0;
            cbScreen.Text = "Перезагружать терминал после\nчасов простоя курсора мыши";
            cbScreen.TextAlign = ContentAlignment.MiddleCenter;
            cbScreen.UseVisualStyleBackColor = true;
            cbScreen.CheckedChanged += new EventHandler(chScreen_CheckedChanged);
            // 
            // spinRebootViaTouch
            // 
            spinRebootViaTouch.Font = new Font("Arial", 30F, FontStyle.Regular, GraphicsUnit.Point, (byte)(204));
            spinRebootViaTouch.Increment = 1;
            spinRebootViaTouch.Location = new Point(300, 130);
            spinRebootViaTouch.Margin = new Padding(11, 10, 11, 10);
            spinRebootViaTouch.Maximum = 10;
            spinRebootViaTouch.Minimum = 1;
            spinRebootViaTouch.Name = "spinRebootViaTouch";
            spinRebootViaTouch.Size = new Size(122, 64);
            spinRebootViaTouch.TabIndex = 5;
            spinRebootViaTouch.Value = 10;
            spinRebootViaTouch.WidthTextField = 60;
            // 
            // cbDirection
            // 
            cbDirection.AutoSize = true;
            cbDirection.Enabled = false;
            cbDirection.ForeColor = SystemColors.ControlText;
            cbDirection.Location = new Point(13, 197);
            cbDirection.Name = "cbDirection";
            cbDirection.Size = new Size(406, 24);
            cbDirection.TabIndex = 0;
            cbDirection.Text = "Контроль разрешения экрана (только 1 монитор)";
            cbDirection.TextAlign = ContentAlignment.MiddleCenter;
            cbDirection.UseVisualStyleBackColor = true;
            // 
            // trackBar1
            // 
            trackBar1.Location = new Point(270, 55);
            trackBar1.Maximum = 5;
            trackBar1.Minimum = 1;
            trackBar1.Value = 1;
            trackBar1.Name = "trackBar1";
            trackBar1.Size = new Size(90, 42);
            trackBar1.TabIndex = 3;
            //
            // butIncreaseSpeed
            //
            butIncreaseSpeed.Location = new Point(360, 51);
            butIncreaseSpeed.Font = new Font("Arial", 16F, FontStyle.Regular, GraphicsUnit.Point, (byte)204);
            butIncreaseSpeed.Name = "butIncreaseSpeed";
            butIncreaseSpeed.Size = new Size(30, 42);
            butIncreaseSpeed.TabIndex = 0;
            butIncreaseSpeed.Text = ">";
            butIncreaseSpeed.UseVisualStyleBackColor = true;
            butIncreaseSpeed.Click += Button_Click;
            //
            // butReduceSpeed
            //
            butReduceSpeed.Location = new Point(240, 51);
            butReduceSpeed.Font = new Font("Arial", 16F, FontStyle.Regular, GraphicsUnit.Point, (byte)204);
            butReduceSpeed.Name = "butReduceSpeed";
            butReduceSpeed.Size = new Size(30, 42);
            butReduceSpeed.TabIndex = 0;
            butReduceSpeed.Text = "<";
            butReduceSpeed.UseVisualStyleBackColor = true;
            butReduceSpeed.Click += Button_Click;
            // 
            // label9
            // 
            label9.AutoSize = true;
            label9.Font = new Font("Arial", 12F, FontStyle.Regular, GraphicsUnit.Point, (byte)204);
            label9.ForeColor = SystemColors.ControlText;
            label9.Location = new Point(13, 59);
            label9.Name = "label9";
            label9.Size = new Size(121, 40);
            label9.TabIndex = 0;
            label9.Text = "Скорость загрузки ресурсов";
            //
            // butInfoAboutSpeedLoading
            //
            butInfoAboutSpeedLoading.Location = new Point(410, 50);
            butInfoAboutSpeedLoading.Name = "butInfoAboutSpeedLoading";
            butInfoAboutSpeedLoading.Size = new Size(120, 44);
            butInfoAboutSpeedLoading.TabIndex = 0;
            butInfoAboutSpeedLoading.Text = "Информация";
            butInfoAboutSpeedLoading.UseVisualStyleBackColor = true;
            butInfoAboutSpeedLoading.Click += Button_Click;
            //
            // cbCheckBoxUseStrongIncass
            //
            cbCheckBoxUseStrongIncass.AutoSize = true;
            cbCheckBoxUseStrongIncass.ForeColor = SystemColors.ControlText;
            cbCheckBoxUseStrongIncass.Location = new Point(13, 243);
            cbCheckBoxUseStrongIncass.Name = "cbCheckBoxUseStrongIncass";
            cbCheckBoxUseStrongIncass.Size = new Size(182, 24);
            cbCheckBoxUseStrongIncass.TabIndex = 16;
            cbCheckBoxUseStrongIncass.Text = "Строгая инкассация";
            cbCheckBoxUseStrongIncass.UseVisualStyleBackColor = true;
            //
            // cbPrintWishes
            //
            cbPrintWishes.AutoSize = true;
            cbPrintWishes.Location = new Point(13, 289);
            cbPrintWishes.Name = "cbPrintWishes";
            cbPrintWishes.Size = new Size(259, 24);
            cbPrintWishes.TabIndex = 6;
            cbPrintWishes.Text = "Печатать пожелания на чеках";
            cbPrintWishes.UseVisualStyleBackColor = true;
            //
            // cbUseScreenSaver
            //
            cbUseScreenSaver.AutoSize = true;
            cbUseScreenSaver.Location = new Point(13, 381);
            cbUseScreenSaver.Name = "cbUseScreenSaver";
            cbUseScreenSaver.Size = new Size(237, 24);
            cbUseScreenSaver.TabIndex = 6;
            cbUseScreenSaver.Text = "Использовать скринсейвер";
            cbUseScreenSaver.UseVisualStyleBackColor = true;
            cbUseScreenSaver.CheckedChanged += new EventHandler(chScreen_CheckedChanged);
            //
            // cbButSendChequeOnMiddle
            //
            cbButSendChequeOnMiddle.AutoSize = true;
            cbButSendChequeOnMiddle.Location = new Point(13, 427);
            cbButSendChequeOnMiddle.Name = "cbButSendChequeOnMiddle";
            cbButSendChequeOnMiddle.Size = new Size(362, 24);
            cbButSendChequeOnMiddle.TabIndex = 6;
            cbButSendChequeOnMiddle.Text = "Кнопка 'ОТПРАВИТЬ НА E-MAIL' по средине";
            cbButSendChequeOnMiddle.UseVisualStyleBackColor = true;
            //
            // cbRebootIsteadRestart
            //
            cbRebootIsteadRestart.AutoSize = true;
            cbRebootIsteadRestart.Location = new Point(13, 335);
            cbRebootIsteadRestart.Name = "cbRebootIsteadRestart";
            cbRebootIsteadRestart.Size = new Size(564, 24);
            cbRebootIsteadRestart.TabIndex = 6;
            cbRebootIsteadRestart.Text = "Перезагружать компьютер вместо планового перезапуска программы";
            cbRebootIsteadRestart.UseVisualStyleBackColor = true;
            //
            // cbBootConfig
            //
            cbBootConfig.AutoSize = true;
            cbBootConfig.Location = new Point(13, 473);
            cbBootConfig.Name = "cbBootConfig";
            cbBootConfig.Size = new Size(475, 24);
            cbBootConfig.TabIndex = 6;
            cbBootConfig.Text = "Загрузка с принудительной проверкой файловой системы";
            cbBootConfig.UseVisualStyleBackColor = true;
            //
            // cbUseMw
            //
            cbUseMw.AutoSize = true;
            cbUseMw.ForeColor = SystemColors.ControlText;
            cbUseMw.Location = new Point(13, 519);
            cbUseMw.Name = "cbUseMw";
            cbUseMw.Size = new Size(469, 24);
            cbUseMw.TabIndex = 6;
            cbUseMw.Text = "Использовать специальный watchdog для сброса модема";
            cbUseMw.UseVisualStyleBackColor = true;
            cbUseMw.Click += CbUseMw_Click;
            //
            // cbBlockWithoutNetwork
            //
            cbBlockWithoutNetwork.AutoSize = true;
            cbBlockWithoutNetwork.ForeColor = SystemColors.ControlText;
            cbBlockWithoutNetwork.Location = new Point(13, 565);
            cbBlockWithoutNetwork.Name = "cbBlockWithoutNetwork";
            cbBlockWithoutNetwork.Size = new Size(514, 24);
            cbBlockWithoutNetwork.TabIndex = 6;
            cbBlockWithoutNetwork.Text = "Блокировать терминал при длительном отсутствии интернета";
            cbBlockWithoutNetwork.UseVisualStyleBackColor = true;
            //
            // cbDontOfferAddToPersonal
            //
            cbDontOfferAddToPersonal.AutoSize = true;
            cbDontOfferAddToPersonal.ForeColor = SystemColors.ControlText;
            cbDontOfferAddToPersonal.Location = new Point(13, 611);
            cbDontOfferAddToPersonal.Name = "cbDontOfferAddToPersonal";
            cbDontOfferAddToPersonal.Size = new Size(423, 24);
            cbDontOfferAddToPersonal.TabIndex = 6;
            cbDontOfferAddToPersonal.Text = "Не предлагать добавить платеж в личный кабинет";
            cbDontOfferAddToPersonal.UseVisualStyleBackColor = true;
            //
            // cbNotReportStat
            //
            cbNotReportStat.Font = new Font("Arial", 12F, FontStyle.Regular, GraphicsUnit.Point, (byte)204);
            cbNotReportStat.ForeColor = SystemColors.ControlText;
            cbNotReportStat.Location = new Point(12, 100);
            cbNotReportStat.Name = "cbNotReportStat";
            cbNotReportStat.Size = new Size(406, 24);
            cbNotReportStat.TabIndex = 0;
            cbNotReportStat.Text = "Не отправлять статистику";
            cbNotReportStat.UseVisualStyleBackColor = true;

            //
            // cbTwoDisplays
            //
            cbTwoDisplays.AutoSize = true;
            cbTwoDisplays.ForeColor = SystemColors.ControlText;
            cbTwoDisplays.Location = new Point(13, 657);
            cbTwoDisplays.Name = "cbTwoDisplays";
            cbTwoDisplays.Size = new Size(318, 24);
            cbTwoDisplays.TabIndex = 6;
            cbTwoDisplays.Text = "2 Дисплея на одном системном блоке";
            cbTwoDisplays.UseVisualStyleBackColor = true;
            cbTwoDisplays.Click += CbTwoDisplays_Clicked;
            // 
            // cbStopTouchControl
            // 
            cbStopTouchControl.AutoSize = true;
            cbStopTouchControl.ForeColor = SystemColors.ControlText;
            cbStopTouchControl.Location = new Point(13, 703);
            cbStopTouchControl.Name = "cbStopTouchControl";
            cbStopTouchControl.Size = new Size(318, 24);
            cbStopTouchControl.TabIndex = 6;
            cbStopTouchControl.Text = "Не посылать события о отвалившесмя сенсорном стекле";
            cbStopTouchControl.UseVisualStyleBackColor = true;
            // 
            // cbCheckActivityOnMoneyPages
            // 
            cbCheckActivityOnMoneyPages.AutoSize = true;
            cbCheckActivityOnMoneyPages.ForeColor = SystemColors.ControlText;
            cbCheckActivityOnMoneyPages.Location = new Point(13, 749);
            cbCheckActivityOnMoneyPages.Name = "cbCheckActivityOnMoneyPages";
            cbCheckActivityOnMoneyPages.Size = new Size(236, 24);
            cbCheckActivityOnMoneyPages.TabIndex = 0;
            cbCheckActivityOnMoneyPages.Text = "Опрашивать клиентов на страницах оплаты \"Вы еще здесь?\"";
            cbCheckActivityOnMoneyPages.TextAlign = ContentAlignment.MiddleCenter;
            cbCheckActivityOnMoneyPages.UseVisualStyleBackColor = true;
            // 
            // cbCheckActivityOnEditDetailsPages
            // 
            cbCheckActivityOnEditDetailsPages.AutoSize = true;
            cbCheckActivityOnEditDetailsPages.ForeColor = SystemColors.ControlText;
            cbCheckActivityOnEditDetailsPages.Location = new Point(13, 795);
            cbCheckActivityOnEditDetailsPages.Name = "cbCheckActivityOnEditDetailsPages";
            cbCheckActivityOnEditDetailsPages.Size = new Size(236, 24);
            cbCheckActivityOnEditDetailsPages.TabIndex = 0;
            cbCheckActivityOnEditDetailsPages.Text = "Опрашивать клиентов на страницах ввода реквизитов \"Вы еще здесь?\"";
            cbCheckActivityOnEditDetailsPages.TextAlign = ContentAlignment.MiddleCenter;
            cbCheckActivityOnEditDetailsPages.UseVisualStyleBackColor = true;
            // 
            // cbUseCoffee
            // 
            cbUseCoffee.AutoSize = true;
            cbUseCoffee.ForeColor = SystemColors.ControlText;
            cbUseCoffee.Location = new Point(13, 839);
            cbUseCoffee.Name = "cbUseCoffee";
            cbUseCoffee.Size = new Size(236, 24);
            cbUseCoffee.TabIndex = 0;
            cbUseCoffee.Text = "Используется кофейный автомат (для поиска и опред., статуса используйте платежную программу)";
            cbUseCoffee.TextAlign = ContentAlignment.MiddleCenter;
            cbUseCoffee.UseVisualStyleBackColor = true;
            cbUseCoffee.Click += CbUseCoffee_Click;
            // 
            // cbUseHibernationInstead
            // 
            cbUseHibernationInstead.AutoSize = true;
            cbUseHibernationInstead.ForeColor = SystemColors.ControlText;
            cbUseHibernationInstead.Location = new Point(13, 883);
            cbUseHibernationInstead.Name = "cbUseHibernationInstead";
            cbUseHibernationInstead.Size = new Size(236, 24);
            cbUseHibernationInstead.TabIndex = 0;
            cbUseHibernationInstead.Text = "Использовать гибернацию при антизалипалке";
            cbUseHibernationInstead.TextAlign = ContentAlignment.MiddleCenter;
            cbUseHibernationInstead.UseVisualStyleBackColor = true;
            // 
            // cbAdaptToResolution
            // 
            cbAdaptToResolution.AutoSize = true;
            cbAdaptToResolution.ForeColor = SystemColors.ControlText;
            cbAdaptToResolution.Location = new Point(13, 927);
            cbAdaptToResolution.Name = "cbAdaptToResolution";
            cbAdaptToResolution.Size = new Size(236, 24);
            cbAdaptToResolution.TabIndex = 0;
            cbAdaptToResolution.Text = "Адаптировать окно программы под разрешение экрана";
            cbAdaptToResolution.TextAlign = ContentAlignment.MiddleCenter;
            cbAdaptToResolution.UseVisualStyleBackColor = true;
            cbAdaptToResolution.Click += CbAdaptToResolutionOnClick;
            // 
            // label10
            // 
            label10.ForeColor = SystemColors.ControlText;
            label10.Location = new Point(565, 752);
            label10.Name = "label10";
            label10.Size = new Size(130, 30);
            label10.TabIndex = 0;
            label10.Text = "Кол. инкас. чеков";
            //
            // spinEncashCheques
            //
            spinEncashCheques.Font = new Font("Arial", 30F, FontStyle.Regular, GraphicsUnit.Point, (byte)(204));
            spinEncashCheques.Increment = 1;
            spinEncashCheques.Location = new Point(702, 735);
            spinEncashCheques.Margin = new Padding(11, 10, 11, 10);
            spinEncashCheques.Maximum = 10;
            spinEncashCheques.Minimum = 1;
            spinEncashCheques.Name = "spinEncashCheques";
            spinEncashCheques.Size = new Size(122, 64);
            spinEncashCheques.TabIndex = 5;
            spinEncashCheques.Value = 1;
            spinEncashCheques.WidthTextField = 60;
            //
            // buttonCleanLogs
            // 
            buttonCleanLogs.Location = new Point(840, 740);
            buttonCleanLogs.Name = "buttonCleanLogs";
            buttonCleanLogs.Size = new Size(120, 44);
            buttonCleanLogs.TabIndex = 2;
            buttonCleanLogs.Text = "Чистка логов";
            buttonCleanLogs.UseVisualStyleBackColor = true;
            buttonCleanLogs.Click += new EventHandler(Button_Click);
            // 
            // butNotStandardTouchScreen
            // 
            butNotStandardTouchScreen.Font = new Font("Arial", 11F, FontStyle.Regular, GraphicsUnit.Point, (byte)(204));
            butNotStandardTouchScreen.Location = new Point(840, 800);
            butNotStandardTouchScreen.Name = "butNotStandardTouchScreen";
            butNotStandardTouchScreen.Size = new Size(120, 80);
            butNotStandardTouchScreen.TabIndex = 2;
            butNotStandardTouchScreen.Text = "Нестандартный\n    сенсор";
            butNotStandardTouchScreen.UseVisualStyleBackColor = true;
            butNotStandardTouchScreen.Click += new EventHandler(Button_Click);
            // 
            // butCancel
            // 
            butCancel.Location = new Point(1015, 730);
            butCancel.BackColor = System.Drawing.Color.Coral;
            butCancel.Name = "butCancel";
            butCancel.Size = new Size(50, 50);
            butCancel.TabIndex = 7;
            butCancel.Text = "X";
            butCancel.UseVisualStyleBackColor = true;
            butCancel.Click += Button_Click;
            // 
            // butOk
            // 
            butOk.Location = new Point(1015, 650);
            butOk.BackColor = System.Drawing.Color.AliceBlue;
            butOk.Name = "butOk";
            butOk.Size = new Size(50, 50);
            butOk.TabIndex = 7;
            butOk.Text = "Ok";
            butOk.UseVisualStyleBackColor = true;
            butOk.Click += Button_Click;
            // 
            // butAboutModemWatchdog
            // 
            butAboutModemWatchdog.Font = new Font("Arial", 12F, FontStyle.Bold, GraphicsUnit.Point, (byte)(204));
            butAboutModemWatchdog.ForeColor = System.Drawing.Color.DarkViolet;
            butAboutModemWatchdog.Location = new Point(260, 185);
            butAboutModemWatchdog.Name = "butAboutModemWatchdog";
            butAboutModemWatchdog.Size = new Size(168, 33);
            butAboutModemWatchdog.TabIndex = 7;
            butAboutModemWatchdog.Text = "Об устройстве";
            butAboutModemWatchdog.UseVisualStyleBackColor = true;
            butAboutModemWatchdog.Click += Button_Click;
            // 
            // groupBoxSs
            // 
            groupBoxSs.Controls.Add(buttonInfo1);
            groupBoxSs.Controls.Add(spinTimeRest);
            groupBoxSs.Controls.Add(spinTimeWithoutActivity);
            groupBoxSs.Controls.Add(spinSsDuration);
            groupBoxSs.Controls.Add(label5);
            groupBoxSs.Controls.Add(label6);
            groupBoxSs.Controls.Add(label4);
            groupBoxSs.Controls.Add(label3);
            groupBoxSs.Controls.Add(label2);
            groupBoxSs.Controls.Add(cbNotReportStat);
            groupBoxSs.Enabled = false;
            groupBoxSs.Font = new Font("Arial", 14.25F, FontStyle.Regular, GraphicsUnit.Point, (byte)(204));
            groupBoxSs.ForeColor = System.Drawing.Color.Blue;
            groupBoxSs.Location = new Point(565, 182);
            groupBoxSs.Name = "groupBoxSs";
            groupBoxSs.Size = new Size(440, 291);
            groupBoxSs.TabIndex = 17;
            groupBoxSs.TabStop = false;
            groupBoxSs.Text = "ScreenSaver";
            // 
            // buttonInfo1
            // 
            buttonInfo1.ForeColor = System.Drawing.Color.Red;
            buttonInfo1.Location = new Point(245, 117);
            buttonInfo1.Name = "buttonInfo1";
            buttonInfo1.Size = new Size(35, 35);
            buttonInfo1.TabIndex = 2;
            buttonInfo1.Text = "?";
            buttonInfo1.UseVisualStyleBackColor = true;
            buttonInfo1.Click += Button_Click;
            // 
            // spinTimeRest
            // 
            spinTimeRest.Font = new Font("Arial", 30F, FontStyle.Regular, GraphicsUnit.Point, (byte)(204));
            spinTimeRest.Increment = 1;
            spinTimeRest.Location = new Point(313, 208);
            spinTimeRest.Margin = new Padding(11, 10, 11, 10);
            spinTimeRest.Maximum = 30;
            spinTimeRest.Minimum = 0;
            spinTimeRest.Name = "spinTimeRest";
            spinTimeRest.Size = new Size(122, 64);
            spinTimeRest.TabIndex = 1;
            spinTimeRest.Value = 0;
            spinTimeRest.WidthTextField = 60;
            // 
            // spinTimeWithoutActivity
            // 
            spinTimeWithoutActivity.Font = new Font("Arial", 30F, FontStyle.Regular, GraphicsUnit.Point, (byte)(204));
            spinTimeWithoutActivity.Increment = 1;
            spinTimeWithoutActivity.Location = new Point(313, 25);
            spinTimeWithoutActivity.Margin = new Padding(11, 10, 11, 10);
            spinTimeWithoutActivity.Maximum = 30;
            spinTimeWithoutActivity.Minimum = 1;
            spinTimeWithoutActivity.Name = "spinTimeWithoutActivity";
            spinTimeWithoutActivity.Size = new Size(122, 64);
            spinTimeWithoutActivity.TabIndex = 1;
            spinTimeWithoutActivity.Value = 5;
            spinTimeWithoutActivity.WidthTextField = 60;
            // 
            // spinSsDuration
            // 
            spinSsDuration.Font = new Font("Arial", 30F, FontStyle.Regular, GraphicsUnit.Point, (byte)(204));
            spinSsDuration.Increment = 1;
            spinSsDuration.Location = new Point(313, 117);
            spinSsDuration.Margin = new Padding(11, 10, 11, 10);
            spinSsDuration.Maximum = 60;
            spinSsDuration.Minimum = 1;
            spinSsDuration.Name = "spinSsDuration";
            spinSsDuration.Size = new Size(122, 64);
            spinSsDuration.TabIndex = 1;
            spinSsDuration.Value = 5;
            spinSsDuration.WidthTextField = 60;
            // 
            // label5
            // 
            label5.AutoSize = true;
            label5.Font = new Font("Arial", 12F, FontStyle.Regular, GraphicsUnit.Point, (byte)(204));
            label5.ForeColor = SystemColors.ControlText;
            label5.Location = new Point(11, 252);
            label5.Name = "label5";
            label5.Size = new Size(266, 20);
            label5.TabIndex = 0;
            label5.Text = "после показа круга рекламы, мин.";
            // 
            // label6
            // 
            label6.AutoSize = true;
            label6.Font = new Font("Arial", 12F, FontStyle.Regular, GraphicsUnit.Point, (byte)(204));
            label6.ForeColor = SystemColors.ControlText;
            label6.Location = new Point(11, 230);
            label6.Name = "label6";
            label6.Size = new Size(97, 20);
            label6.TabIndex = 0;
            label6.Text = "активности";
            // 
            // label4
            // 
            label4.AutoSize = true;
            label4.Font = new Font("Arial", 12F, FontStyle.Regular, GraphicsUnit.Point, (byte)(204));
            label4.ForeColor = SystemColors.ControlText;
            label4.Location = new Point(11, 208);
            label4.Name = "label4";
            label4.Size = new Size(251, 20);
            label4.TabIndex = 0;
            label4.Text = "Время на главной странице без";
            // 
            // label3
            // 
            label3.AutoSize = true;
            label3.Font = new Font("Arial", 12F, FontStyle.Regular, GraphicsUnit.Point, (byte)(204));
            label3.ForeColor = SystemColors.ControlText;
            label3.Location = new Point(11, 161);
            label3.Name = "label3";
            label3.Size = new Size(279, 20);
            label3.TabIndex = 0;
            label3.Text = "Время показа каждого слайда, сек.";
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Font = new Font("Arial", 12F, FontStyle.Regular, GraphicsUnit.Point, (byte)(204));
            label2.ForeColor = SystemColors.ControlText;
            label2.Location = new Point(11, 46);
            label2.Name = "label2";
            label2.Size = new Size(221, 20);
            label2.TabIndex = 0;
            label2.Text = "Время без активности, мин.";
            // 
            // groupBoxMw
            // 
            groupBoxMw.Controls.Add(butTestWatchdog);
            groupBoxMw.Controls.Add(groupBoxTypeW);
            groupBoxMw.Controls.Add(spinExecuteMomentMw);
            groupBoxMw.Controls.Add(label7);
            groupBoxMw.Controls.Add(spinDurationDisconnectingMw);
            groupBoxMw.Controls.Add(label8);
            groupBoxMw.Enabled = false;
            groupBoxMw.Font = new Font("Arial", 14.25F, FontStyle.Regular, GraphicsUnit.Point, (byte)(204));
            groupBoxMw.ForeColor = System.Drawing.Color.Blue;
            groupBoxMw.Location = new Point(565, 495);
            groupBoxMw.Name = "groupBoxMw";
            groupBoxMw.Size = new Size(440, 230);
            groupBoxMw.TabIndex = 18;
            groupBoxMw.TabStop = false;
            groupBoxMw.Text = "Modem Watchdog";
            // 
            // butTestWatchdog
            // 
            butTestWatchdog.Font = new Font("Arial", 12F, FontStyle.Bold, GraphicsUnit.Point, (byte)(204));
            butTestWatchdog.ForeColor = System.Drawing.Color.Red;
            butTestWatchdog.Location = new Point(12, 185);
            butTestWatchdog.Name = "butTestWatchdog";
            butTestWatchdog.Size = new Size(169, 33);
            butTestWatchdog.TabIndex = 7;
            butTestWatchdog.Text = "Тест устройства";
            butTestWatchdog.UseVisualStyleBackColor = true;
            butTestWatchdog.Click += Button_Click;
            // 
            // groupBoxTypeW
            // 
            groupBoxTypeW.Controls.Add(rbSoundW);
            groupBoxTypeW.Controls.Add(rbSerialW);
            groupBoxTypeW.Font = new Font("Arial", 12F, FontStyle.Regular, GraphicsUnit.Point, (byte)(204));
            groupBoxTypeW.ForeColor = SystemColors.ControlText;
            groupBoxTypeW.Location = new Point(10, 33);
            groupBoxTypeW.Name = "groupBoxTypeW";
            groupBoxTypeW.Size = new Size(144, 100);
            groupBoxTypeW.TabIndex = 18;
            groupBoxTypeW.TabStop = false;
            groupBoxTypeW.Text = "Управление";
            // 
            // spinExecuteMomentMw
            // 
            spinExecuteMomentMw.Font = new Font("Arial", 24F, FontStyle.Regular, GraphicsUnit.Point, (byte)(204));
            spinExecuteMomentMw.Increment = 1;
            spinExecuteMomentMw.Location = new Point(353, 20);
            spinExecuteMomentMw.Margin = new Padding(0);
            spinExecuteMomentMw.Maximum = 5;
            spinExecuteMomentMw.Minimum = 1;
            spinExecuteMomentMw.Name = "spinExecuteMomentMw";
            spinExecuteMomentMw.Size = new Size(84, 64);
            spinExecuteMomentMw.TabIndex = 1;
            spinExecuteMomentMw.Value = 3;
            spinExecuteMomentMw.WidthTextField = 33;
            // 
            // label7
            // 
            label7.AutoSize = true;
            label7.Font = new Font("Arial", 12F, FontStyle.Regular, GraphicsUnit.Point, (byte)(204));
            label7.ForeColor = SystemColors.ControlText;
            label7.Location = new Point(164, 30);
            label7.Name = "label7";
            label7.Size = new Size(188, 40);
            label7.TabIndex = 0;
            label7.Text = "Вызвать после\nпопытки полключиться";
            // 
            // spinDurationDisconnectingMw
            // 
            spinDurationDisconnectingMw.Enabled = false;
            spinDurationDisconnectingMw.Font = new Font("Arial", 30F, FontStyle.Regular, GraphicsUnit.Point, (byte)(204));
            spinDurationDisconnectingMw.Increment = 1;
            spinDurationDisconnectingMw.Location = new Point(310, 98);
            spinDurationDisconnectingMw.Margin = new Padding(11, 10, 11, 10);
            spinDurationDisconnectingMw.Maximum = 12;
            spinDurationDisconnectingMw.Minimum = 4;
            spinDurationDisconnectingMw.Name = "spinDurationDisconnectingMw";
            spinDurationDisconnectingMw.Size = new Size(122, 64);
            spinDurationDisconnectingMw.TabIndex = 1;
            spinDurationDisconnectingMw.Value = 8;
            spinDurationDisconnectingMw.WidthTextField = 60;
            // 
            // label8
            // 
            label8.AutoSize = true;
            label8.Enabled = false;
            label8.Font = new Font("Arial", 12F, FontStyle.Regular, GraphicsUnit.Point, (byte)(204));
            label8.ForeColor = SystemColors.ControlText;
            label8.Location = new Point(170, 108);
            label8.Name = "label8";
            label8.Size = new Size(121, 40);
            label8.TabIndex = 0;
            label8.Text = "Длительность\nсброса, сек.";
            // 
            // panel
            // 
            panel.Location = new Point(1, 1);
            panel.Name = "panel";
            panel.Size = new Size(1010, 1000);
            panel.Controls.Add(groupBoxSs);
            panel.Controls.Add(groupBoxMw);
            panel.Controls.Add(label1);
            panel.Controls.Add(label10);
            panel.Controls.Add(cbBootConfig);
            panel.Controls.Add(cbUseMw);
            panel.Controls.Add(cbDontOfferAddToPersonal);
            panel.Controls.Add(cbBlockWithoutNetwork);
            panel.Controls.Add(cbPrintWishes);
            panel.Controls.Add(cbButSendChequeOnMiddle);
            panel.Controls.Add(cbRebootIsteadRestart);
            panel.Controls.Add(cbUseScreenSaver);
            panel.Controls.Add(butInfoAboutSpeedLoading);
            panel.Controls.Add(buttonCleanLogs);
            panel.Controls.Add(butNotStandardTouchScreen);
            panel.Controls.Add(cbCheckBoxUseStrongIncass);
            panel.Controls.Add(cbDirection);
            panel.Controls.Add(cbScreen);
            panel.Controls.Add(spinRebootViaTouch);
            panel.Controls.Add(spinEncashCheques);
            panel.Controls.Add(cbPowerOff);
            panel.Controls.Add(cbTwoDisplays);
            panel.Controls.Add(cbStopTouchControl);
            panel.Controls.Add(cbCheckActivityOnMoneyPages);
            panel.Controls.Add(cbCheckActivityOnEditDetailsPages);
            panel.Controls.Add(cbUseCoffee);
            panel.Controls.Add(cbUseHibernationInstead);
            panel.Controls.Add(cbAdaptToResolution);
            panel.Controls.Add(tbBannerInterval);
            panel.Controls.Add(trackBar1);
            panel.Controls.Add(label9);
            panel.Controls.Add(butReduceSpeed);
            panel.Controls.Add(butIncreaseSpeed);
            //
            // scrollBar
            //
            scrollBar.Location = new Point(1015,20);
            scrollBar.Size = new Size(50, 600);
            scrollBar.Name = "scrollBar";
            scrollBar.Scroll += ScrollBar_Scroll;
            scrollBar.Minimum = 1;
            scrollBar.Maximum = panel.Height-780;

            // 
            // AdditionalSettings
            //
            AutoScaleDimensions = new SizeF(9F, 20F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1070, 817);
            ControlBox = false;
            Controls.Add(panel);
            Controls.Add(scrollBar);
            Controls.Add(butOk);
            Controls.Add(butCancel);
            Load += new EventHandler(AdditionalSettings_Load);
            Font = new Font("Arial", 12F, FontStyle.Regular, GraphicsUnit.Point, (byte)(204));
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Margin = new Padding(4, 5, 4, 5);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "AdditionalSettings";
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "ДОПОЛНИТЕЛЬНЫЕ НАСТРОЙКИ";
            groupBoxSs.ResumeLayout(false);
            groupBoxSs.PerformLayout();
            groupBoxMw.ResumeLayout(false);
            groupBoxMw.PerformLayout();
            groupBoxTypeW.ResumeLayout(false);
            groupBoxTypeW.PerformLayout();
            panel.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
