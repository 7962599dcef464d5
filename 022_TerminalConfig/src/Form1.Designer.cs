namespace Terminal.Config {
    partial class Form1 {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this.loading1 = new Terminal.Config.UserControls.Loading();
            this.tabPage2 = new System.Windows.Forms.TabPage();
            this.terminal1 = new Terminal.Config.UserControls.Terem();
            this.tabPage3 = new System.Windows.Forms.TabPage();
            this.network1 = new Terminal.Config.UserControls.Network();
            this.tabPage4 = new System.Windows.Forms.TabPage();
            this.validator1 = new Terminal.Config.UserControls.ValidatorControl();
            this.tabPage8 = new System.Windows.Forms.TabPage();
            this.coin1 = new Terminal.Config.UserControls.CoinControl();
            this.tabPage5 = new System.Windows.Forms.TabPage();
            this.printer1 = new Terminal.Config.UserControls.PrinterControl();
            this.tabPage6 = new System.Windows.Forms.TabPage();
            this.connections1 = new Terminal.Config.UserControls.Connections();
            this.tabPage7 = new System.Windows.Forms.TabPage();
            this.creditCard1 = new Terminal.Config.UserControls.CreditCard();
            this.tabPageLast = new System.Windows.Forms.TabPage();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.butFileManager = new System.Windows.Forms.Button();
            this.butSystemKeyboard = new System.Windows.Forms.Button();
            this.butReboot = new System.Windows.Forms.Button();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.butDelEvents = new System.Windows.Forms.Button();
            this.butClearDB = new System.Windows.Forms.Button();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.butResetRequisite = new System.Windows.Forms.Button();
            this.butResetCommission = new System.Windows.Forms.Button();
            this.butResetHotlink = new System.Windows.Forms.Button();
            this.butResetDictionary = new System.Windows.Forms.Button();
            this.buttonRunDebug = new System.Windows.Forms.Button();
            this.butExit = new System.Windows.Forms.Button();
            this.butSave = new System.Windows.Forms.Button();
            this.butZitronicSet = new System.Windows.Forms.Button();
            this.butCalibrateTouch = new System.Windows.Forms.Button();
            this.buttonStopThread = new System.Windows.Forms.Button();
            this.butBackSetCalib = new System.Windows.Forms.Button();
            this.butOtherSettings = new System.Windows.Forms.Button();
            this.butRunLogBrowser = new System.Windows.Forms.Button();
            this.labelEsc = new System.Windows.Forms.Label();
            this.labelF = new System.Windows.Forms.Label();
            this.labelSave = new System.Windows.Forms.Label();
            this.labelVersion = new System.Windows.Forms.Label();
            this.tabControl1.SuspendLayout();
            this.tabPage1.SuspendLayout();
            this.tabPage2.SuspendLayout();
            this.tabPage3.SuspendLayout();
            this.tabPage4.SuspendLayout();
            this.tabPage6.SuspendLayout();
            this.tabPageLast.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // progressBar
            // 
            this.progressBar.ForeColor = System.Drawing.Color.RoyalBlue;
            this.progressBar.Location = new System.Drawing.Point(20, 50);
            this.progressBar.Maximum = 5;
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(738, 10);
            this.progressBar.Step = 1;
            this.progressBar.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            this.progressBar.TabIndex = 3;
            // 
            // tabControl1
            // 
            this.tabControl1.Controls.Add(this.tabPage1);
            this.tabControl1.Controls.Add(this.tabPage2);
            this.tabControl1.Controls.Add(this.tabPage3);
            this.tabControl1.Controls.Add(this.tabPage4);
            this.tabControl1.Controls.Add(this.tabPage5);
            this.tabControl1.Controls.Add(this.tabPage6);
            this.tabControl1.Controls.Add(this.tabPage7);
            this.tabControl1.Controls.Add(this.tabPage8);
            this.tabControl1.Controls.Add(this.tabPageLast);
            this.tabControl1.Enabled = false;
            this.tabControl1.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.tabControl1.ItemSize = new System.Drawing.Size(94, 35);
            this.tabControl1.Location = new System.Drawing.Point(20, 100);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(1164, 691);
            this.tabControl1.TabIndex = 2;
            this.tabControl1.SelectedIndexChanged += new System.EventHandler(this.tabControl1_SelectedIndexChanged);
            // 
            // tabPage1
            // 
            this.tabPage1.BackColor = System.Drawing.SystemColors.Control;
            this.tabPage1.Controls.Add(this.loading1);
            this.tabPage1.Location = new System.Drawing.Point(4, 39);
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage1.Size = new System.Drawing.Size(1156, 648);
            this.tabPage1.TabIndex = 0;
            this.tabPage1.Text = "Ход загрузки";
            // 
            // loading1
            // 
            this.loading1.Location = new System.Drawing.Point(4, 4);
            this.loading1.Margin = new System.Windows.Forms.Padding(6, 5, 6, 5);
            this.loading1.Name = "loading1";
            this.loading1.Size = new System.Drawing.Size(1230, 862);
            this.loading1.TabIndex = 0;
            // 
            // tabPage2
            // 
            this.tabPage2.Controls.Add(this.terminal1);
            this.tabPage2.Location = new System.Drawing.Point(4, 39);
            this.tabPage2.Name = "tabPage2";
            this.tabPage2.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage2.Size = new System.Drawing.Size(1156, 648);
            this.tabPage2.TabIndex = 1;
            this.tabPage2.Text = "Терминал";
            this.tabPage2.UseVisualStyleBackColor = true;
            // 
            // terminal1
            // 
            this.terminal1.Location = new System.Drawing.Point(4, 4);
            this.terminal1.Margin = new System.Windows.Forms.Padding(6, 5, 6, 5);
            this.terminal1.Name = "terminal1";
            this.terminal1.Size = new System.Drawing.Size(1230, 935);
            this.terminal1.TabIndex = 0;
            this.terminal1.TabControlOther = this.tabControl1;
            // 
            // tabPage3
            // 
            this.tabPage3.Controls.Add(this.network1);
            this.tabPage3.Location = new System.Drawing.Point(4, 39);
            this.tabPage3.Name = "tabPage3";
            this.tabPage3.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage3.Size = new System.Drawing.Size(1156, 648);
            this.tabPage3.TabIndex = 2;
            this.tabPage3.Text = "Сеть";
            this.tabPage3.UseVisualStyleBackColor = true;
            // 
            // network1
            // 
            this.network1.Location = new System.Drawing.Point(7, 7);
            this.network1.Margin = new System.Windows.Forms.Padding(6, 5, 6, 5);
            this.network1.Modems = null;
            this.network1.Name = "network1";
            this.network1.Size = new System.Drawing.Size(1283, 1024);
            this.network1.TabIndex = 0;
            // 
            // tabPage4
            // 
            this.tabPage4.Controls.Add(this.validator1);
            this.tabPage4.Location = new System.Drawing.Point(4, 39);
            this.tabPage4.Name = "tabPage4";
            this.tabPage4.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage4.Size = new System.Drawing.Size(1156, 648);
            this.tabPage4.TabIndex = 3;
            this.tabPage4.Text = "Купюроприемник";
            this.tabPage4.UseVisualStyleBackColor = true;
            // 
            // validator1
            // 
            this.validator1.Font = new System.Drawing.Font("Arial", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.validator1.Location = new System.Drawing.Point(0, 0);
            this.validator1.Margin = new System.Windows.Forms.Padding(6, 5, 6, 5);
            this.validator1.Name = "validator1";
            this.validator1.Settings = null;
            this.validator1.Size = new System.Drawing.Size(1221, 961);
            this.validator1.TabIndex = 0;
            this.validator1.OnFindValidator += new System.Action(this.validator1_OnFindValidator);
            // 
            // tabPage8
            // 
            this.tabPage8.Controls.Add(this.coin1);
            this.tabPage8.Location = new System.Drawing.Point(4, 39);
            this.tabPage8.Name = "tabPage8";
            this.tabPage8.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage8.Size = new System.Drawing.Size(1156, 648);
            this.tabPage8.TabIndex = 0;
            this.tabPage8.Text = "Монетоприемник";
            this.tabPage8.UseVisualStyleBackColor = true;
            // 
            // coin1
            // 
            this.coin1.Font = new System.Drawing.Font("Arial", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.coin1.Location = new System.Drawing.Point(0, 0);
            this.coin1.Margin = new System.Windows.Forms.Padding(6, 5, 6, 5);
            this.coin1.Name = "moneto";
            this.coin1.Size = new System.Drawing.Size(1221, 961);
            this.coin1.TabIndex = 0;
            // 
            // tabPage5
            // 
            this.tabPage5.Controls.Add(this.printer1);
            this.tabPage5.Location = new System.Drawing.Point(4, 39);
            this.tabPage5.Name = "tabPage5";
            this.tabPage5.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage5.Size = new System.Drawing.Size(1156, 648);
            this.tabPage5.TabIndex = 4;
            this.tabPage5.Text = "Принтер";
            this.tabPage5.UseVisualStyleBackColor = true;
            // 
            // printer1
            // 
            this.printer1.Location = new System.Drawing.Point(4, 4);
            this.printer1.Margin = new System.Windows.Forms.Padding(6, 5, 6, 5);
            this.printer1.Name = "loading1";
            this.printer1.Size = new System.Drawing.Size(1230, 862);
            this.printer1.TabIndex = 0;
            // 
            // tabPage6
            // 
            this.tabPage6.Controls.Add(this.connections1);
            this.tabPage6.Location = new System.Drawing.Point(4, 39);
            this.tabPage6.Name = "tabPage6";
            this.tabPage6.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage6.Size = new System.Drawing.Size(1156, 648);
            this.tabPage6.TabIndex = 0;
            this.tabPage6.Text = "Подключения";
            this.tabPage6.UseVisualStyleBackColor = true;
            // 
            // connections1
            // 
            this.connections1.Font = new System.Drawing.Font("Arial", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.connections1.Location = new System.Drawing.Point(4, 5);
            this.connections1.Margin = new System.Windows.Forms.Padding(6, 5, 6, 5);
            this.connections1.Name = "connections1";
            this.connections1.Size = new System.Drawing.Size(1221, 961);
            this.connections1.TabIndex = 0;
            // 
            // tabPage7
            // 
            this.tabPage7.Controls.Add(this.creditCard1);
            this.tabPage7.Location = new System.Drawing.Point(4, 39);
            this.tabPage7.Name = "tabPage7";
            this.tabPage7.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage7.Size = new System.Drawing.Size(1156, 648);
            this.tabPage7.TabIndex = 0;
            this.tabPage7.Text = "Картоприемники";
            this.tabPage7.UseVisualStyleBackColor = true;
            // 
            // tabPageLast
            // 
            this.tabPageLast.Controls.Add(this.groupBox3);
            this.tabPageLast.Controls.Add(this.groupBox2);
            this.tabPageLast.Controls.Add(this.groupBox1);
            this.tabPageLast.Controls.Add(this.butOtherSettings);
            this.tabPageLast.Controls.Add(this.butRunLogBrowser);
            this.tabPageLast.Location = new System.Drawing.Point(4, 39);
            this.tabPageLast.Name = "tabPageLast";
            this.tabPageLast.Padding = new System.Windows.Forms.Padding(3);
            this.tabPageLast.Size = new System.Drawing.Size(1156, 648);
            this.tabPageLast.TabIndex = 0;
            this.tabPageLast.Text = "Прочее";
            this.tabPageLast.UseVisualStyleBackColor = true;
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.butFileManager);
            this.groupBox3.Controls.Add(this.butSystemKeyboard);
            this.groupBox3.Controls.Add(this.butReboot);
            this.groupBox3.Controls.Add(this.butZitronicSet);
            this.groupBox3.Controls.Add(this.butCalibrateTouch);
            this.groupBox3.Controls.Add(this.butBackSetCalib);
            this.groupBox3.ForeColor = System.Drawing.SystemColors.HotTrack;
            this.groupBox3.Location = new System.Drawing.Point(847, 33);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(292, 822);
            this.groupBox3.TabIndex = 3;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "Настройки";
            // 
            // butFileManager
            // 
            this.butFileManager.ForeColor = System.Drawing.SystemColors.ControlText;
            this.butFileManager.Location = new System.Drawing.Point(29, 168);
            this.butFileManager.Name = "butFileManager";
            this.butFileManager.Size = new System.Drawing.Size(233, 90);
            this.butFileManager.TabIndex = 12;
            this.butFileManager.Text = "Файловый менеджер";
            this.butFileManager.UseVisualStyleBackColor = true;
            this.butFileManager.Click += new System.EventHandler(this.Button_Click);
            // 
            // butSystemKeyboard
            // 
            this.butSystemKeyboard.ForeColor = System.Drawing.SystemColors.ControlText;
            this.butSystemKeyboard.Location = new System.Drawing.Point(29, 291);
            this.butSystemKeyboard.Name = "butSystemKeyboard";
            this.butSystemKeyboard.Size = new System.Drawing.Size(233, 90);
            this.butSystemKeyboard.TabIndex = 11;
            this.butSystemKeyboard.Text = "Экранная клавиатура";
            this.butSystemKeyboard.UseVisualStyleBackColor = true;
            this.butSystemKeyboard.Click += new System.EventHandler(this.Button_Click);
            // 
            // butReboot
            // 
            this.butReboot.ForeColor = System.Drawing.SystemColors.ControlText;
            this.butReboot.Location = new System.Drawing.Point(29, 46);
            this.butReboot.Name = "butReboot";
            this.butReboot.Size = new System.Drawing.Size(233, 90);
            this.butReboot.TabIndex = 13;
            this.butReboot.Text = "Перезагрузить компьютер";
            this.butReboot.UseVisualStyleBackColor = true;
            this.butReboot.Click += new System.EventHandler(this.Button_Click);
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.butDelEvents);
            this.groupBox2.Controls.Add(this.butClearDB);
            this.groupBox2.ForeColor = System.Drawing.Color.Red;
            this.groupBox2.Location = new System.Drawing.Point(442, 33);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(292, 330);
            this.groupBox2.TabIndex = 2;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Удаление";
            // 
            // butDelEvents
            // 
            this.butDelEvents.ForeColor = System.Drawing.SystemColors.ControlText;
            this.butDelEvents.Location = new System.Drawing.Point(30, 46);
            this.butDelEvents.Name = "butDelEvents";
            this.butDelEvents.Size = new System.Drawing.Size(233, 110);
            this.butDelEvents.TabIndex = 5;
            this.butDelEvents.Text = "Удаление событий";
            this.butDelEvents.UseVisualStyleBackColor = true;
            this.butDelEvents.Click += new System.EventHandler(this.Button_Click);
            // 
            // butClearDB
            // 
            this.butClearDB.ForeColor = System.Drawing.SystemColors.ControlText;
            this.butClearDB.Location = new System.Drawing.Point(30, 188);
            this.butClearDB.Name = "butClearDB";
            this.butClearDB.Size = new System.Drawing.Size(233, 110);
            this.butClearDB.TabIndex = 6;
            this.butClearDB.Text = "Очистить базу данных";
            this.butClearDB.UseVisualStyleBackColor = true;
            this.butClearDB.Click += new System.EventHandler(this.Button_Click);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.butResetRequisite);
            this.groupBox1.Controls.Add(this.butResetCommission);
            this.groupBox1.Controls.Add(this.butResetHotlink);
            this.groupBox1.Controls.Add(this.butResetDictionary);
            this.groupBox1.ForeColor = System.Drawing.SystemColors.HotTrack;
            this.groupBox1.Location = new System.Drawing.Point(41, 33);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(292, 822);
            this.groupBox1.TabIndex = 1;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Сброс";
            // 
            // butResetRequisite
            // 
            this.butResetRequisite.ForeColor = System.Drawing.SystemColors.ControlText;
            this.butResetRequisite.Location = new System.Drawing.Point(29, 475);
            this.butResetRequisite.Name = "butResetRequisite";
            this.butResetRequisite.Size = new System.Drawing.Size(233, 110);
            this.butResetRequisite.TabIndex = 4;
            this.butResetRequisite.Text = "Сброс реквизитов";
            this.butResetRequisite.UseVisualStyleBackColor = true;
            this.butResetRequisite.Click += new System.EventHandler(this.Button_Click);
            // 
            // butResetCommission
            // 
            this.butResetCommission.ForeColor = System.Drawing.SystemColors.ControlText;
            this.butResetCommission.Location = new System.Drawing.Point(29, 331);
            this.butResetCommission.Name = "butResetCommission";
            this.butResetCommission.Size = new System.Drawing.Size(233, 110);
            this.butResetCommission.TabIndex = 3;
            this.butResetCommission.Text = "Сброс комиссий";
            this.butResetCommission.UseVisualStyleBackColor = true;
            this.butResetCommission.Click += new System.EventHandler(this.Button_Click);
            // 
            // butResetHotlink
            // 
            this.butResetHotlink.ForeColor = System.Drawing.SystemColors.ControlText;
            this.butResetHotlink.Location = new System.Drawing.Point(29, 188);
            this.butResetHotlink.Name = "butResetHotlink";
            this.butResetHotlink.Size = new System.Drawing.Size(233, 110);
            this.butResetHotlink.TabIndex = 2;
            this.butResetHotlink.Text = "Сброс хотлинков";
            this.butResetHotlink.UseVisualStyleBackColor = true;
            this.butResetHotlink.Click += new System.EventHandler(this.Button_Click);
            // 
            // butResetDictionary
            // 
            this.butResetDictionary.ForeColor = System.Drawing.SystemColors.ControlText;
            this.butResetDictionary.Location = new System.Drawing.Point(29, 46);
            this.butResetDictionary.Name = "butResetDictionary";
            this.butResetDictionary.Size = new System.Drawing.Size(233, 110);
            this.butResetDictionary.TabIndex = 1;
            this.butResetDictionary.Text = "Сброс справочников";
            this.butResetDictionary.UseVisualStyleBackColor = true;
            this.butResetDictionary.Click += new System.EventHandler(this.Button_Click);
            // 
            // butExit
            // 
            this.butExit.FlatAppearance.BorderColor = System.Drawing.Color.White;
            this.butExit.FlatAppearance.BorderSize = 0;
            this.butExit.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.butExit.Image = global::Terminal.Config.Properties.Resources.NotSuccess;
            this.butExit.Location = new System.Drawing.Point(945, 25);
            this.butExit.Name = "butExit";
            this.butExit.Size = new System.Drawing.Size(53, 59);
            this.butExit.TabIndex = 0;
            this.butExit.UseVisualStyleBackColor = true;
            this.butExit.Click += new System.EventHandler(this.Button_Click);
            // 
            // butSave
            // 
            this.butSave.FlatAppearance.BorderColor = System.Drawing.Color.White;
            this.butSave.FlatAppearance.BorderSize = 0;
            this.butSave.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.butSave.Image = global::Terminal.Config.Properties.Resources.saveAll;
            this.butSave.Location = new System.Drawing.Point(821, 25);
            this.butSave.Name = "butSave";
            this.butSave.Size = new System.Drawing.Size(53, 57);
            this.butSave.TabIndex = 0;
            this.butSave.UseVisualStyleBackColor = true;
            this.butSave.Click += new System.EventHandler(this.Button_Click);
            // 
            // butZitronicSet
            // 
            this.butZitronicSet.ForeColor = System.Drawing.SystemColors.ControlText;
            this.butZitronicSet.Location = new System.Drawing.Point(29, 414);
            this.butZitronicSet.Name = "butZitronicSet";
            this.butZitronicSet.Size = new System.Drawing.Size(233, 90);
            this.butZitronicSet.TabIndex = 10;
            this.butZitronicSet.Text = "Точная настройка Zitronic";
            this.butZitronicSet.UseVisualStyleBackColor = true;
            this.butZitronicSet.Click += new System.EventHandler(this.Button_Click);
            // 
            // butCalibrateTouch
            // 
            this.butCalibrateTouch.ForeColor = System.Drawing.SystemColors.ControlText;
            this.butCalibrateTouch.Location = new System.Drawing.Point(29, 533);
            this.butCalibrateTouch.Name = "butCalibrateTouch";
            this.butCalibrateTouch.Size = new System.Drawing.Size(233, 90);
            this.butCalibrateTouch.TabIndex = 9;
            this.butCalibrateTouch.Text = "Откалибровать\nсенсор";
            this.butCalibrateTouch.UseVisualStyleBackColor = true;
            this.butCalibrateTouch.Click += new System.EventHandler(this.Button_Click);
            // 
            // buttonStopThread
            // 
            this.buttonStopThread.ForeColor = System.Drawing.SystemColors.ControlText;
            this.buttonStopThread.Location = new System.Drawing.Point(1155, 45);
            this.buttonStopThread.Name = "buttonStopThread";
            this.buttonStopThread.Size = new System.Drawing.Size(90, 40);
            this.buttonStopThread.TabIndex = 0;
            this.buttonStopThread.Text = "Остановить поиск";
            this.buttonStopThread.UseVisualStyleBackColor = true;
            this.buttonStopThread.Click += new System.EventHandler(this.Button_Click);
            // 
            // buttonRunDebug
            // 
            this.buttonRunDebug.ForeColor = System.Drawing.SystemColors.ControlText;
            this.buttonRunDebug.Location = new System.Drawing.Point(1050, 45);
            this.buttonRunDebug.Name = "buttonRunDebug";
            this.buttonRunDebug.Size = new System.Drawing.Size(90, 40);
            this.buttonRunDebug.TabIndex = 0;
            this.buttonRunDebug.Text = "Режим отладки";
            this.buttonRunDebug.UseVisualStyleBackColor = true;
            this.buttonRunDebug.Click += new System.EventHandler(this.Button_Click);
            // 
            // butBackSetCalib
            // 
            this.butBackSetCalib.ForeColor = System.Drawing.SystemColors.ControlText;
            this.butBackSetCalib.Location = new System.Drawing.Point(29, 654);
            this.butBackSetCalib.Name = "butBackSetCalib";
            this.butBackSetCalib.Size = new System.Drawing.Size(233, 90);
            this.butBackSetCalib.TabIndex = 0;
            this.butBackSetCalib.Text = "Откат\nкалибровки";
            this.butBackSetCalib.UseVisualStyleBackColor = true;
            this.butBackSetCalib.Click += new System.EventHandler(this.Button_Click);
            // 
            // butOtherSettings
            // 
            this.butOtherSettings.ForeColor = System.Drawing.SystemColors.ControlText;
            this.butOtherSettings.Location = new System.Drawing.Point(471, 390);
            this.butOtherSettings.Name = "butOtherSettings";
            this.butOtherSettings.Size = new System.Drawing.Size(233, 90);
            this.butOtherSettings.TabIndex = 0;
            this.butOtherSettings.Text = "Дополнительно";
            this.butOtherSettings.UseVisualStyleBackColor = true;
            this.butOtherSettings.Click += new System.EventHandler(this.Button_Click);
            // 
            // butRunLogBrowser
            // 
            this.butRunLogBrowser.ForeColor = System.Drawing.SystemColors.ControlText;
            this.butRunLogBrowser.Location = new System.Drawing.Point(471, 510);
            this.butRunLogBrowser.Name = "butRunLogBrowser";
            this.butRunLogBrowser.Size = new System.Drawing.Size(233, 90);
            this.butRunLogBrowser.TabIndex = 0;
            this.butRunLogBrowser.Text = "Смотреть лог";
            this.butRunLogBrowser.UseVisualStyleBackColor = true;
            this.butRunLogBrowser.Click += new System.EventHandler(this.Button_Click);
            // 
            // labelEsc
            // 
            this.labelEsc.AutoSize = true;
            this.labelEsc.ForeColor = System.Drawing.Color.Blue;
            this.labelEsc.Location = new System.Drawing.Point(960, 10);
            this.labelEsc.Name = "labelEsc";
            this.labelEsc.Size = new System.Drawing.Size(25, 14);
            this.labelEsc.TabIndex = 0;
            this.labelEsc.Text = "Esc";
            // 
            // labelF
            // 
            this.labelF.AutoSize = true;
            this.labelF.ForeColor = System.Drawing.Color.Blue;
            this.labelF.Location = new System.Drawing.Point(220, 70);
            this.labelF.Name = "labelF";
            this.labelF.Size = new System.Drawing.Size(40, 14);
            this.labelF.TabIndex = 0;
            this.labelF.Text = "F1...F7";
            // 
            // labelSave
            // 
            this.labelSave.AutoSize = true;
            this.labelSave.ForeColor = System.Drawing.Color.Blue;
            this.labelSave.Location = new System.Drawing.Point(829, 10);
            this.labelSave.Name = "labelSave";
            this.labelSave.Size = new System.Drawing.Size(36, 14);
            this.labelSave.TabIndex = 0;
            this.labelSave.Text = "Ctrl+S";
            // 
            // labelVersion
            // 
            this.labelVersion.AutoSize = true;
            this.labelVersion.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.labelVersion.ForeColor = System.Drawing.Color.Magenta;
            this.labelVersion.Location = new System.Drawing.Point(20, 15);
            this.labelVersion.Name = "labelVersion";
            this.labelVersion.Size = new System.Drawing.Size(200, 25);
            this.labelVersion.TabIndex = 0;
            this.labelVersion.Text = "Версия конфигуратора: " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 14F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1196, 803);
            this.ControlBox = false;
            this.Controls.Add(this.tabControl1);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.butExit);
            this.Controls.Add(this.butSave);
            this.Controls.Add(this.labelEsc);
            this.Controls.Add(this.labelF);
            this.Controls.Add(this.labelSave);
            this.Controls.Add(this.labelVersion);
            this.Controls.Add(this.buttonStopThread);
            if (!Commons.WithoutDebugButton)
                this.Controls.Add(this.buttonRunDebug);
            this.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "Form1";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Configurator";
            this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
            this.Load += new System.EventHandler(this.Form1_Load);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.Form1_KeyDown);
            this.KeyUp += new System.Windows.Forms.KeyEventHandler(this.Form1_KeyDown);
            this.tabControl1.ResumeLayout(false);
            this.tabPage1.ResumeLayout(false);
            this.tabPage2.ResumeLayout(false);
            this.tabPage3.ResumeLayout(false);
            this.tabPage4.ResumeLayout(false);
            this.tabPage6.ResumeLayout(false);
            this.tabPage7.ResumeLayout(false);
            this.tabPage8.ResumeLayout(false);
            this.tabPageLast.ResumeLayout(false);
            this.groupBox3.ResumeLayout(false);
            this.groupBox2.ResumeLayout(false);
            this.groupBox1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.ProgressBar progressBar;
        private System.Windows.Forms.Button butSave;
        private System.Windows.Forms.Button butExit;
        private System.Windows.Forms.TabControl tabControl1;
        private System.Windows.Forms.TabPage tabPage1;
        private System.Windows.Forms.TabPage tabPage2;
        private System.Windows.Forms.TabPage tabPage3;
        private System.Windows.Forms.TabPage tabPage4;
        private System.Windows.Forms.TabPage tabPage5;
        private System.Windows.Forms.TabPage tabPage6;
        private System.Windows.Forms.TabPage tabPage7;
        private System.Windows.Forms.TabPage tabPageLast;
        private UserControls.Loading loading1;
        private UserControls.Terem terminal1;
        private System.Windows.Forms.TabPage tabPage8;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.GroupBox groupBox3;
        private System.Windows.Forms.Button butResetDictionary;
        private System.Windows.Forms.Button butFileManager;
        private System.Windows.Forms.Button butSystemKeyboard;
        private System.Windows.Forms.Button butReboot;
        private System.Windows.Forms.Button butZitronicSet;
        private System.Windows.Forms.Button butCalibrateTouch;
        private System.Windows.Forms.Button butDelEvents;
        private System.Windows.Forms.Button butClearDB;
        private System.Windows.Forms.Button butResetRequisite;
        private System.Windows.Forms.Button butResetCommission;
        private System.Windows.Forms.Button butResetHotlink;
        private UserControls.ValidatorControl validator1;
        private System.Windows.Forms.Button buttonStopThread;
        private UserControls.CoinControl coin1;
        private UserControls.PrinterControl printer1;
        private System.Windows.Forms.Button buttonRunDebug;
        private UserControls.Connections connections1;
        private System.Windows.Forms.Button butBackSetCalib;
        private UserControls.CreditCard creditCard1;
        private System.Windows.Forms.Button butOtherSettings;
        private System.Windows.Forms.Button butRunLogBrowser;
        private UserControls.Network network1;
        private System.Windows.Forms.Label labelF;
        private System.Windows.Forms.Label labelEsc;
        private System.Windows.Forms.Label labelSave;
        private System.Windows.Forms.Label labelVersion;
    }
}
