namespace Terminal.Config.UserControls
{
  partial class PrinterControl
  {
    private System.ComponentModel.IContainer components = null;

    protected override void Dispose(bool disposing)
    {
      if (disposing && components != null)
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      this.labelState = new System.Windows.Forms.Label();
      this.label1 = new System.Windows.Forms.Label();
      this.label2 = new System.Windows.Forms.Label();
      this.label3 = new System.Windows.Forms.Label();
      this.labelCodePage = new System.Windows.Forms.Label();
      this.listBoxProtocol = new System.Windows.Forms.ListBox();
      this.listBoxSpeed = new System.Windows.Forms.ListBox();
      this.listBoxPort = new System.Windows.Forms.ListBox();
      this.listBoxCodePage = new System.Windows.Forms.ListBox();
      this.butInit = new System.Windows.Forms.Button();
      this.butPrint = new System.Windows.Forms.Button();
      this.butSettings = new System.Windows.Forms.Button();
      this.groupBox1 = new System.Windows.Forms.GroupBox();
      this.label8 = new System.Windows.Forms.Label();
      this.label6 = new System.Windows.Forms.Label();
      this.label7 = new System.Windows.Forms.Label();
      this.label9 = new System.Windows.Forms.Label();
      this.label5 = new System.Windows.Forms.Label();
      this.label4 = new System.Windows.Forms.Label();
      this.groupBox2 = new System.Windows.Forms.GroupBox();
      this.groupBox3 = new System.Windows.Forms.GroupBox();
      this.checkBox1 = new System.Windows.Forms.CheckBox();
      this.cbForcePrint = new System.Windows.Forms.CheckBox();
      this.cbUseDriver = new System.Windows.Forms.CheckBox();
      this.rbGraphicMode = new System.Windows.Forms.RadioButton();
      this.rbTextMode = new System.Windows.Forms.RadioButton();
      this.butSearchByName = new System.Windows.Forms.Button();
      this.spinEmptyLines = new Spin();
      this.spinOffsetText = new Spin();
      this.spinCharsPerLine = new Spin();
      this.groupBox1.SuspendLayout();
      this.groupBox2.SuspendLayout();
      this.groupBox3.SuspendLayout();
      this.SuspendLayout();
      // 
      // labelState
      // 
      this.labelState.AutoSize = true;
      this.labelState.Font = new System.Drawing.Font("Arial", 24F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
      this.labelState.ForeColor = System.Drawing.Color.ForestGreen;
      this.labelState.Location = new System.Drawing.Point(10, 10);
      this.labelState.Name = "labelState";
      this.labelState.Size = new System.Drawing.Size(182, 36);
      this.labelState.TabIndex = 0;
      this.labelState.Text = "Состояние:";
      // 
      // label1
      // 
      this.label1.AutoSize = true;
      this.label1.ForeColor = System.Drawing.Color.Blue;
      this.label1.Location = new System.Drawing.Point(50, 50);
      this.label1.Name = "label1";
      this.label1.Size = new System.Drawing.Size(93, 22);
      this.label1.TabIndex = 1;
      this.label1.Text = "Название";
      // 
      // label2
      // 
      this.label2.AutoSize = true;
      this.label2.ForeColor = System.Drawing.Color.Blue;
      this.label2.Location = new System.Drawing.Point(170, 50);
      this.label2.Name = "label2";
      this.label2.Size = new System.Drawing.Size(53, 22);
      this.label2.TabIndex = 1;
      this.label2.Text = "Порт";
      // 
      // label3
      // 
      this.label3.AutoSize = true;
      this.label3.ForeColor = System.Drawing.Color.Blue;
      this.label3.Location = new System.Drawing.Point(260, 50);
      this.label3.Name = "label3";
      this.label3.Size = new System.Drawing.Size(94, 22);
      this.label3.TabIndex = 1;
      this.label3.Text = "Скорость";
      // 
      // labelCodePage
      // 
      this.labelCodePage.AutoSize = true;
      this.labelCodePage.Location = new System.Drawing.Point(260, 230);
      this.labelCodePage.ForeColor = System.Drawing.Color.Blue;
      this.labelCodePage.Name = "label2";
      this.labelCodePage.Size = new System.Drawing.Size(53, 44);
      this.labelCodePage.TabIndex = 1;
      this.labelCodePage.Text = "Кодировка\nсимволов";
      // 
      // listBoxProtocol
      // 
      this.listBoxProtocol.FormattingEnabled = true;
      this.listBoxProtocol.ItemHeight = 40;
      this.listBoxProtocol.Location = new System.Drawing.Point(10, 70);
      this.listBoxProtocol.Name = "listBoxProtocol";
      this.listBoxProtocol.Size = new System.Drawing.Size(120, 460);
      this.listBoxProtocol.TabIndex = 1;
      this.listBoxProtocol.SelectedIndexChanged += new System.EventHandler(this.OnChangeProtocol);
      // 
      // listBoxSpeed
      // 
      this.listBoxSpeed.FormattingEnabled = true;
      this.listBoxSpeed.ItemHeight = 40;
      this.listBoxSpeed.Location = new System.Drawing.Point(260, 70);
      this.listBoxSpeed.Name = "listBoxSpeed";
      this.listBoxSpeed.Size = new System.Drawing.Size(70, 150);
      this.listBoxSpeed.TabIndex = 3;
      this.listBoxSpeed.SelectedIndexChanged += new System.EventHandler(this.OnChangeData);
      // 
      // listBoxPort
      // 
      this.listBoxPort.FormattingEnabled = true;
      this.listBoxPort.ItemHeight = 40;
      this.listBoxPort.Location = new System.Drawing.Point(150, 70);
      this.listBoxPort.Name = "listBoxPort";
      this.listBoxPort.Size = new System.Drawing.Size(90, 320);
      this.listBoxPort.TabIndex = 2;
      this.listBoxPort.SelectedIndexChanged += new System.EventHandler(this.OnChangeData);
      // 
      // listBoxCodePage
      // 
      this.listBoxCodePage.Location = new System.Drawing.Point(260, 260);
      this.listBoxCodePage.FormattingEnabled = true;
      this.listBoxCodePage.ItemHeight = 40;
      this.listBoxCodePage.Size = new System.Drawing.Size(70, 120);
      this.listBoxCodePage.TabIndex = 4;
      this.listBoxCodePage.Items.AddRange(new object[] { "866", "1251", "1252" });
      // 
      // butInit
      // 
      this.butInit.Location = new System.Drawing.Point(350, 390);
      this.butInit.Name = "butInit";
      this.butInit.Size = new System.Drawing.Size(100, 50);
      this.butInit.TabIndex = 5;
      this.butInit.Text = "Инициализац.";
      this.butInit.UseVisualStyleBackColor = true;
      this.butInit.Click += new System.EventHandler(this.Button_Click);
      // 
      // butPrint
      // 
      this.butPrint.Location = new System.Drawing.Point(465, 390);
      this.butPrint.Name = "butPrint";
      this.butPrint.Size = new System.Drawing.Size(70, 50);
      this.butPrint.TabIndex = 6;
      this.butPrint.Text = "Печать";
      this.butPrint.UseVisualStyleBackColor = true;
      this.butPrint.Click += new System.EventHandler(this.Button_Click);
      // 
      // butSettings
      // 
      this.butSettings.Location = new System.Drawing.Point(550, 390);
      this.butSettings.Name = "butSettings";
      this.butSettings.Size = new System.Drawing.Size(100, 50);
      this.butSettings.TabIndex = 7;
      this.butSettings.Text = "Настройка";
      this.butSettings.UseVisualStyleBackColor = true;
      this.butSettings.Click += new System.EventHandler(this.Button_Click);
      this.butSettings.Visible = false;
      // 
      // groupBox1
      // 
      this.groupBox1.Controls.Add(this.spinCharsPerLine);
      this.groupBox1.Controls.Add(this.spinOffsetText);
      this.groupBox1.Controls.Add(this.spinEmptyLines);
      this.groupBox1.Controls.Add(this.label8);
      this.groupBox1.Controls.Add(this.label6);
      this.groupBox1.Controls.Add(this.label7);
      this.groupBox1.Controls.Add(this.label9);
      this.groupBox1.Controls.Add(this.label5);
      this.groupBox1.Controls.Add(this.label4);
      this.groupBox1.ForeColor = System.Drawing.Color.Blue;
      this.groupBox1.Location = new System.Drawing.Point(350, 50);
      this.groupBox1.Name = "groupBox1";
      this.groupBox1.Size = new System.Drawing.Size(300, 195);
      this.groupBox1.TabIndex = 14;
      this.groupBox1.TabStop = false;
      this.groupBox1.Text = "Параметры чека";
      // 
      // label8
      // 
      this.label8.AutoSize = true;
      this.label8.ForeColor = System.Drawing.SystemColors.ControlText;
      this.label8.Location = new System.Drawing.Point(181, 155);
      this.label8.Name = "label8";
      this.label8.Size = new System.Drawing.Size(95, 22);
      this.label8.TabIndex = 1;
      this.label8.Text = "символов в строке";
      // 
      // label6
      // 
      this.label6.AutoSize = true;
      this.label6.ForeColor = System.Drawing.SystemColors.ControlText;
      this.label6.Location = new System.Drawing.Point(9, 155);
      this.label6.Name = "label6";
      this.label6.Size = new System.Drawing.Size(117, 22);
      this.label6.TabIndex = 1;
      this.label6.Text = "Количество:";
      // 
      // label7
      // 
      this.label7.AutoSize = true;
      this.label7.ForeColor = System.Drawing.SystemColors.ControlText;
      this.label7.Location = new System.Drawing.Point(181, 30);
      this.label7.Name = "label7";
      this.label7.Size = new System.Drawing.Size(58, 22);
      this.label7.TabIndex = 1;
      this.label7.Text = "строк";
      // 
      // label9
      // 
      this.label9.AutoSize = true;
      this.label9.ForeColor = System.Drawing.SystemColors.ControlText;
      this.label9.Location = new System.Drawing.Point(181, 90);
      this.label9.Name = "label9";
      this.label9.Size = new System.Drawing.Size(95, 22);
      this.label9.TabIndex = 1;
      this.label9.Text = "символов вправо";
      // 
      // label5
      // 
      this.label5.AutoSize = true;
      this.label5.ForeColor = System.Drawing.SystemColors.ControlText;
      this.label5.Location = new System.Drawing.Point(9, 90);
      this.label5.Name = "label5";
      this.label5.Size = new System.Drawing.Size(120, 22);
      this.label5.TabIndex = 1;
      this.label5.Text = "Сместить на";
      // 
      // label4
      // 
      this.label4.AutoSize = true;
      this.label4.ForeColor = System.Drawing.SystemColors.ControlText;
      this.label4.Location = new System.Drawing.Point(9, 30);
      this.label4.Name = "label4";
      this.label4.Size = new System.Drawing.Size(117, 22);
      this.label4.TabIndex = 1;
      this.label4.Text = "Удлинить на";
      // 
      // groupBox2
      // 
      this.groupBox2.Controls.Add(this.checkBox1);
      this.groupBox2.Controls.Add(this.butSearchByName);
      this.groupBox2.ForeColor = System.Drawing.Color.Blue;
      this.groupBox2.Location = new System.Drawing.Point(350, 265);
      this.groupBox2.Name = "groupBox2";
      this.groupBox2.Size = new System.Drawing.Size(300, 100);
      this.groupBox2.TabIndex = 15;
      this.groupBox2.TabStop = false;
      this.groupBox2.Text = "Поиск принтера";
      // 
      // groupBox3
      // 
      this.groupBox3.Controls.Add(this.rbTextMode);
      this.groupBox3.Controls.Add(this.rbGraphicMode);
      this.groupBox3.ForeColor = System.Drawing.Color.Blue;
      this.groupBox3.Location = new System.Drawing.Point(150, 440);
      this.groupBox3.Name = "groupBox3";
      this.groupBox3.Size = new System.Drawing.Size(185, 50);
      this.groupBox3.TabIndex = 15;
      this.groupBox3.TabStop = false;
      this.groupBox3.Text = "Режим печати";
      // 
      // checkBox1
      // 
      this.checkBox1.AutoSize = true;
      this.checkBox1.ForeColor = System.Drawing.SystemColors.ControlText;
      this.checkBox1.Location = new System.Drawing.Point(6, 40);
      this.checkBox1.Name = "checkBox1";
      this.checkBox1.Size = new System.Drawing.Size(223, 26);
      this.checkBox1.TabIndex = 11;
      this.checkBox1.Text = "Искать на всех портах\n(занимает много времени)";
      this.checkBox1.UseVisualStyleBackColor = true;
      // 
      // cbUseDriver
      // 
      this.cbUseDriver.AutoSize = true;
      this.cbUseDriver.ForeColor = System.Drawing.SystemColors.ControlText;
      this.cbUseDriver.Location = new System.Drawing.Point(150, 380);
      this.cbUseDriver.Name = "cbUseDriver";
      this.cbUseDriver.Size = new System.Drawing.Size(223, 26);
      this.cbUseDriver.TabIndex = 11;
      this.cbUseDriver.Text = "Печать через драйвер";
      this.cbUseDriver.UseVisualStyleBackColor = true;
      this.cbUseDriver.CheckedChanged += new System.EventHandler(this.CheckBox_Changed);
      // 
      // cbForcePrint
      // 
      this.cbForcePrint.AutoSize = true;
      this.cbForcePrint.ForeColor = System.Drawing.SystemColors.ControlText;
      this.cbForcePrint.Location = new System.Drawing.Point(150, 410);
      this.cbForcePrint.Name = "cbForcePrint";
      this.cbForcePrint.Size = new System.Drawing.Size(223, 26);
      this.cbForcePrint.TabIndex = 11;
      this.cbForcePrint.Text = "Печать без опрашивания";
      this.cbForcePrint.UseVisualStyleBackColor = true;
      this.cbForcePrint.CheckedChanged += new System.EventHandler(this.CheckBox_Changed);
      // 
      // rbTextMode
      // 
      this.rbTextMode.Checked = true;
      this.rbTextMode.ForeColor = System.Drawing.SystemColors.ControlText;
      this.rbTextMode.Location = new System.Drawing.Point(9, 16);
      this.rbTextMode.Name = "rbTextMode";
      this.rbTextMode.Size = new System.Drawing.Size(80, 26);
      this.rbTextMode.TabIndex = 3;
      this.rbTextMode.Text = "Текстовый";
      this.rbTextMode.UseVisualStyleBackColor = true;
      this.rbTextMode.CheckedChanged += new System.EventHandler(this.CheckBox_Changed);
      // 
      // rbGraphicMode
      // 
      this.rbGraphicMode.Checked = false;
      this.rbGraphicMode.ForeColor = System.Drawing.SystemColors.ControlText;
      this.rbGraphicMode.Location = new System.Drawing.Point(95, 16);
      this.rbGraphicMode.Name = "rbGraphicMode";
      this.rbGraphicMode.Size = new System.Drawing.Size(85, 26);
      this.rbGraphicMode.TabIndex = 3;
      this.rbGraphicMode.Text = "Графический";
      this.rbGraphicMode.UseVisualStyleBackColor = true;
      // 
      // butSearchByName
      // 
      this.butSearchByName.ForeColor = System.Drawing.SystemColors.ControlText;
      this.butSearchByName.Location = new System.Drawing.Point(190, 30);
      this.butSearchByName.Name = "butSearchByName";
      this.butSearchByName.Size = new System.Drawing.Size(95, 50);
      this.butSearchByName.TabIndex = 13;
      this.butSearchByName.Text = "Поиск по имени";
      this.butSearchByName.UseVisualStyleBackColor = true;
      this.butSearchByName.Click += new System.EventHandler(this.Button_Click);
      // 
      // spinEmptyLines
      // 
      this.spinEmptyLines.Font = new System.Drawing.Font("Arial", 30F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
      this.spinEmptyLines.Increment = 1;
      this.spinEmptyLines.Location = new System.Drawing.Point(90, 17);
      this.spinEmptyLines.Margin = new System.Windows.Forms.Padding(11, 10, 11, 10);
      this.spinEmptyLines.Maximum = 20;
      this.spinEmptyLines.Minimum = 0;
      this.spinEmptyLines.Name = "spinEmptyLines";
      this.spinEmptyLines.Size = new System.Drawing.Size(132, 64);
      this.spinEmptyLines.TabIndex = 8;
      this.spinEmptyLines.Value = 0;
      this.spinEmptyLines.WidthTextField = 70;
      // 
      // spinOffsetText
      // 
      this.spinOffsetText.Font = new System.Drawing.Font("Arial", 30F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
      this.spinOffsetText.Increment = 1;
      this.spinOffsetText.Location = new System.Drawing.Point(90, 81);
      this.spinOffsetText.Margin = new System.Windows.Forms.Padding(11, 10, 11, 10);
      this.spinOffsetText.Maximum = 20;
      this.spinOffsetText.Minimum = 0;
      this.spinOffsetText.Name = "spinOffsetText";
      this.spinOffsetText.Size = new System.Drawing.Size(132, 64);
      this.spinOffsetText.TabIndex = 9;
      this.spinOffsetText.Value = 0;
      this.spinOffsetText.WidthTextField = 70;
      // 
      // spinCharsPerLine
      // 
      this.spinCharsPerLine.Font = new System.Drawing.Font("Arial", 30F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
      this.spinCharsPerLine.Increment = 2;
      this.spinCharsPerLine.Location = new System.Drawing.Point(90, 147);
      this.spinCharsPerLine.Margin = new System.Windows.Forms.Padding(11, 10, 11, 10);
      this.spinCharsPerLine.Maximum = 80;
      this.spinCharsPerLine.Minimum = 25;
      this.spinCharsPerLine.Name = "spinCharsPerLine";
      this.spinCharsPerLine.Size = new System.Drawing.Size(132, 64);
      this.spinCharsPerLine.TabIndex = 10;
      this.spinCharsPerLine.Value = 40;
      this.spinCharsPerLine.WidthTextField = 70;
      // 
      // PrinterControl
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(Commons.HorizontalScaling, Commons.VerticalScaling);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.Controls.Add(this.groupBox2);
      this.Controls.Add(this.groupBox1);
      this.Controls.Add(this.groupBox3);
      this.Controls.Add(this.butSettings);
      this.Controls.Add(this.butPrint);
      this.Controls.Add(this.butInit);
      this.Controls.Add(this.listBoxPort);
      this.Controls.Add(this.listBoxSpeed);
      this.Controls.Add(this.listBoxProtocol);
      this.Controls.Add(this.listBoxCodePage);
      this.Controls.Add(this.label3);
      this.Controls.Add(this.label2);
      this.Controls.Add(this.label1);
      this.Controls.Add(this.labelState);
      this.Controls.Add(this.labelCodePage);
      this.Controls.Add(this.cbForcePrint);
      this.Controls.Add(this.cbUseDriver);
      this.Font = new System.Drawing.Font("Arial", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
      this.Margin = new System.Windows.Forms.Padding(6, 5, 6, 5);
      this.Name = "PrinterControl";
      this.Size = new System.Drawing.Size(666, 568);
      this.groupBox1.ResumeLayout(false);
      this.groupBox1.PerformLayout();
      this.groupBox2.ResumeLayout(false);
      this.groupBox2.PerformLayout();
      this.groupBox3.ResumeLayout(false);
      this.groupBox3.PerformLayout();
      this.ResumeLayout(false);
      this.PerformLayout();
    }

    private System.Windows.Forms.Label labelState;
    private System.Windows.Forms.Label label1;
    private System.Windows.Forms.Label label2;
    private System.Windows.Forms.Label label3;
    private System.Windows.Forms.ListBox listBoxProtocol;
    private System.Windows.Forms.ListBox listBoxSpeed;
    private System.Windows.Forms.ListBox listBoxPort;
    private System.Windows.Forms.ListBox listBoxCodePage;
    private System.Windows.Forms.Button butInit;
    private System.Windows.Forms.Button butPrint;
    private System.Windows.Forms.Button butSettings;
    private System.Windows.Forms.GroupBox groupBox1;
    private System.Windows.Forms.GroupBox groupBox2;
    private System.Windows.Forms.GroupBox groupBox3;
    private System.Windows.Forms.Button butSearchByName;
    private System.Windows.Forms.Label label8;
    private System.Windows.Forms.Label label6;
    private System.Windows.Forms.Label label7;
    private System.Windows.Forms.Label label9;
    private System.Windows.Forms.Label label5;
    private System.Windows.Forms.Label label4;
    private System.Windows.Forms.Label labelCodePage;
    private System.Windows.Forms.CheckBox checkBox1;
    private System.Windows.Forms.CheckBox cbForcePrint;
    private System.Windows.Forms.CheckBox cbUseDriver;
    private System.Windows.Forms.RadioButton rbTextMode;
    private System.Windows.Forms.RadioButton rbGraphicMode;
    private Spin spinCharsPerLine;
    private Spin spinOffsetText;
    private Spin spinEmptyLines;
  }
}
