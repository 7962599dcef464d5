namespace Terminal.Config.UserControls
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;
    using Providers.Hardware;
    using Service.Loging;

    public class Loading : UserControl
    {
        private readonly DeliveFindAction LoadAction;

        public Loading()
        {
            this.InitializeComponent();
            Providers.Hardware.Printer.Printer.OnChangeIteration += this.Printer_OnChangeIteration;
            Providers.Hardware.BillValidator.BillValidator.OnChangeIteration += this.Printer_OnChangeIteration;
            this.LoadAction = this.LoadHereAction;
        }

        public void AddProcess(string text)
        {
            this.listBoxMain.Items.Add(text);
        }

        private void Printer_OnChangeIteration(TypeAction action, object data)
        {
            this.Invoke(this.LoadAction, action, data);
        }

        private void LoadHereAction(TypeAction action, object data)
        {
            switch (action)
            {
                case TypeAction.port:
                    this.listBoxPort.Items.Clear();
                    string[] portStr = data as string[];
                    this.listBoxPort.Items.AddRange(portStr);
                    break;
                case TypeAction.protocol:
                    this.listBoxProtocol.Items.Clear();
                    this.listBoxProtocol.Items.AddRange(data as string[]);
                    break;
                case TypeAction.speed:
                    this.listBoxSpeed.Items.Clear();
                    var temp = data as int[];
                    for (byte i = 0; i < temp.Length; i++)
                        this.listBoxSpeed.Items.Add(temp[i].ToString());
                    break;
                case TypeAction.Text:
                    this.listBoxMain.Items.Add((string)data);
                    break;
                case TypeAction.pPort:
                    try
                    {
                        this.listBoxPort.SelectedIndex = Convert.ToInt32(data);
                    }
                    catch (Exception exc)
                    {
                        Logs.Main.Error("Вкладка Ход загрузки конфигуратора. смена порта" + exc.Message);
                    }
                    break;
                case TypeAction.pProtocol:
                    try
                    {
                        this.listBoxProtocol.SelectedIndex = Convert.ToInt32(data);
                    }
                    catch (Exception exc)
                    {
                        Logs.Main.Error("Вкладка Ход загрузки конфигуратора. смена протокола" + exc.Message);
                    }
                    break;
                case TypeAction.pSpeed:
                    try
                    {
                        this.listBoxSpeed.SelectedIndex = Convert.ToInt32(data);
                    }
                    catch (Exception exc)
                    {
                        Logs.Main.Error("Вкладка Ход загрузки конфигуратора. смена скорости порта" + exc.Message);
                    }
                    break;
            }
        }

        public void Clear()
        {
            this.listBoxMain.Items.Clear();
        }

        #region Windows Form Designer generated code

        private ListBox listBoxMain;
        private ListBox listBoxPort;
        private ListBox listBoxProtocol;
        private ListBox listBoxSpeed;
        private Label label1;
        private Label label2;
        private Label label3;
        private IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.listBoxMain = new ListBox();
            this.listBoxPort = new ListBox();
            this.listBoxProtocol = new ListBox();
            this.listBoxSpeed = new ListBox();
            this.label1 = new Label();
            this.label2 = new Label();
            this.label3 = new Label();
            this.SuspendLayout();
            // 
            // listBoxMain
            // 
            this.listBoxMain.BackColor = SystemColors.Info;
            this.listBoxMain.Font = new Font("Arial", 14.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.listBoxMain.FormattingEnabled = true;
            this.listBoxMain.ItemHeight = 22;
            this.listBoxMain.Location = new Point(3, 3);
            this.listBoxMain.Name = "listBoxMain";
            this.listBoxMain.Size = new Size(658, 246);
            this.listBoxMain.TabIndex = 0;
            // 
            // listBoxPort
            // 
            this.listBoxPort.Font = new Font("Arial", 14.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.listBoxPort.FormattingEnabled = true;
            this.listBoxPort.ItemHeight = 22;
            this.listBoxPort.Location = new Point(3, 291);
            this.listBoxPort.Name = "listBoxPort";
            this.listBoxPort.Size = new Size(170, 200);
            this.listBoxPort.TabIndex = 1;
            // 
            // listBoxProtocol
            // 
            this.listBoxProtocol.Font = new Font("Arial", 14.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.listBoxProtocol.FormattingEnabled = true;
            this.listBoxProtocol.ItemHeight = 22;
            this.listBoxProtocol.Location = new Point(258, 291);
            this.listBoxProtocol.Name = "listBoxProtocol";
            this.listBoxProtocol.Size = new Size(222, 200);
            this.listBoxProtocol.TabIndex = 1;
            // 
            // listBoxSpeed
            // 
            this.listBoxSpeed.Font = new Font("Arial", 14.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.listBoxSpeed.FormattingEnabled = true;
            this.listBoxSpeed.ItemHeight = 22;
            this.listBoxSpeed.Location = new Point(548, 291);
            this.listBoxSpeed.Name = "listBoxSpeed";
            this.listBoxSpeed.Size = new Size(113, 200);
            this.listBoxSpeed.TabIndex = 1;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new Font("Arial", 14.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.label1.Location = new Point(73, 270);
            this.label1.Name = "label1";
            this.label1.Size = new Size(53, 22);
            this.label1.TabIndex = 2;
            this.label1.Text = "Порт";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new Font("Arial", 14.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.label2.Location = new Point(338, 270);
            this.label2.Name = "label2";
            this.label2.Size = new Size(93, 22);
            this.label2.TabIndex = 2;
            this.label2.Text = "Протокол";
            // 
            // label3
            // 
            this.label3.Font = new Font("Arial", 14.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.label3.Location = new Point(563, 270);
            this.label3.Name = "label3";
            this.label3.Size = new Size(87, 13);
            this.label3.TabIndex = 2;
            this.label3.Text = "Скорость порта";
            // 
            // Loading
            // 
            this.AutoScaleDimensions = new SizeF(Commons.HorizontalScaling, Commons.VerticalScaling);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Font = new Font("Arial", 14.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.listBoxSpeed);
            this.Controls.Add(this.listBoxProtocol);
            this.Controls.Add(this.listBoxPort);
            this.Controls.Add(this.listBoxMain);
            this.Name = "Loading";
            this.Size = new Size(666, 568);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
