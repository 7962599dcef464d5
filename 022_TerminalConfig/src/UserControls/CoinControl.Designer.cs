namespace Terminal.Config.UserControls
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Forms;
    using Engine;
    using Entities;
    using Providers.Storage;
    using Service.Loging;

    public class CoinControl : UserControl
    {
        private CoinSettings _coinSettings;

        private string[] _ports;

        private Label labelState;
        private Label labelInfo;
        private Button butStartStop;
        private Button butFind;
        private Button butClearTextBox;
        private ListBox listBoxPort;
        private ListBox listBoxProtocol;
        private TextBox textBoxCoins;
        private CheckBox cbUseAcceptor;

        private SynchronizationContext _uiContext;

        private bool _isStart;

        public CoinControl()
        {
            this.InitializeComponent();
            this.EnabledControls(false);
            this._isStart = false;
            this._uiContext = SynchronizationContext.Current;
            this._ports = System.IO.Ports.SerialPort.GetPortNames();
            Array.Sort(this._ports);
            this.listBoxPort.Items.AddRange(this._ports);
            this.labelState.Text = "Состояние: Устройство не используется";
            MicroCoinConfig.ReceiveCoinEvent += this.CoinAccept;
            MicroCoinConfig.RejectCoinEvent += this.RejectCoin;
            MicroCoinConfig.ErrorCoinEvent += this.ErrorCoin;
        }

        public CoinSettings Settings
        {
            get
            {
                return this._coinSettings;
            }

            set
            {
                this._coinSettings = value;
                if (this._coinSettings != null)
                {
                    this.EnabledControls(this._coinSettings.UseCoinAcceptor);
                    this.cbUseAcceptor.Checked = this._coinSettings.UseCoinAcceptor;
                }
            }
        }

        public CoinSettings SetAcceptor
        {
            get
            {
                return this._coinSettings;
            }

            set
            {
                this._coinSettings = value;
                if (this._coinSettings != null)
                {
                    this.EnabledControls(this._coinSettings.UseCoinAcceptor);
                    this.cbUseAcceptor.Checked = this._coinSettings.UseCoinAcceptor;
                }

                this.SetSelected(this._coinSettings);
            }
        }

        public void State(bool isOk, bool state)
        {
            string answ = isOk ? "успешно" : "не успешно";
            string currentState = state ? "Старт" : "Стоп";
            Logs.CoinAcceptor.Debug("{0} {1}", currentState, answ);
            this._isStart = state;
            this.butStartStop.Text = this._isStart ? "Стоп" : "Запуск";
        }

        private async void Button_Click(object sender, EventArgs e)
        {
            try
            {
                if (sender == this.butFind)
                {
                    if (Equipment.Instance.CoinAcceptor != null)
                    {
                        Equipment.Instance.CoinAcceptor.Dispose();
                        Equipment.Instance.CoinAcceptor = null;
                    }

                    this.labelState.Text = "Состояние: Производится поиск устройства";
                    Equipment.Instance.FindMicroCoin();

                    bool result = await Task.Run(() => Equipment.Instance.FindMicroCoin());

                    if (result)
                    {
                        CoinSettings monetoSettings = new CoinSettings()
                        {
                            UseCoinAcceptor = true,
                            Port = Equipment.Instance.CoinAcceptor.Port,
                            Protocol = Equipment.Instance.CoinAcceptor.DeviceCategory.ToString(),
                            Serial = Equipment.Instance.CoinAcceptor.SerialNumber.ToString(),
                            CodeProduct = Equipment.Instance.CoinAcceptor.ProductCode,
                            BaudRate = Equipment.Instance.CoinAcceptor.BaudRate,
                            SoftwareVersion = Equipment.Instance.CoinAcceptor.SoftwareVersion
                        };
                        this.SetAcceptor = monetoSettings;
                    }
                }
                else if (sender == this.butStartStop)
                {
                    this.StartCoinAcceptor();
                }
                else if (sender == this.butClearTextBox)
                    this.textBoxCoins.Text = string.Empty;
            }
            catch (Exception ex)
            {
                Logs.AppError.Warning(ex.ToString());
                MessageBox.Show(ex.Message, "Ошибка программы");
            }
        }

        private void CheckBox_event(object sender, EventArgs ev)
        {
            var cb = sender as CheckBox;
            this.GetSettingsFromDB();
            this._coinSettings.UseCoinAcceptor = cb.Checked;
            this.EnabledControls(cb.Checked);
            if(cb.Checked) this.SetSelected(this._coinSettings);
            else this.SetSelected(null);
        }

        private void SetSelected(CoinSettings monetoSettings)
        {
            this.labelState.Text = "Состояние: Устройство не инициализировано";
            if (monetoSettings == null)
            {
                this.listBoxProtocol.Items.Clear();
                this.listBoxPort.SelectedIndex = -1;
                this.UpdateInformationLabel(null);
            }
            else
            {
                if (!string.IsNullOrEmpty(monetoSettings.Port))
                {
                    string selPort = this._ports.FirstOrDefault(x => x == this._coinSettings.Port);
                    if (!string.IsNullOrEmpty(selPort))
                        this.listBoxPort.SelectedItem = selPort;
                }

                if (!string.IsNullOrEmpty(monetoSettings.Protocol))
                {
                    this.listBoxProtocol.Items.Clear();
                    this.listBoxProtocol.Items.Add(monetoSettings.Protocol);
                    this.listBoxProtocol.SelectedItem = monetoSettings.Protocol;
                }
                this.UpdateInformationLabel(monetoSettings);
                if (Equipment.Instance.CoinAcceptor != null && Equipment.Instance.CoinAcceptor.IsInitialized)
                    this.labelState.Text = "Состояние: Устройство инициализировано на порту " +
                                           Equipment.Instance.CoinAcceptor.Port;
            }
        }

        private void UpdateInformationLabel(CoinSettings monetoSettings)
        {
            if (monetoSettings == null)
            {
                this.labelInfo.Text = string.Empty;
            }
            else
            {
                string text = $"Серийный номер: {monetoSettings.Serial}" +
                              $"\nКод продукта: {monetoSettings.CodeProduct}" +
                              $"\nВерсия прошивки: {monetoSettings.SoftwareVersion}" +
                              $"\nBaudRate: {monetoSettings.BaudRate}";
                this.labelInfo.Text = text;
            }
        }

        private void StartCoinAcceptor()
        {
            try
            {
                if (!this._isStart)
                {
                    if (Equipment.Instance.CoinAcceptor.IsInitialized) Equipment.Instance.StartValidator();
                }
                else
                {
                    if (Equipment.Instance.CoinAcceptor.IsInitialized) Equipment.Instance.StopValidator();
                }
            }
            catch (Exception exc)
            {
                Logs.Main.Error(exc.ToString());
            }
        }

        private void EnabledControls(bool isEnable)
        {
            this.listBoxProtocol.Enabled = this.listBoxPort.Enabled = this.butFind.Enabled = this.butStartStop.Enabled = this.textBoxCoins.Enabled = isEnable;
            if (isEnable)
            {
                this.labelState.ForeColor = Color.ForestGreen;
                this.labelInfo.ForeColor = Color.Black;
            }
            else
                this.labelState.ForeColor = this.labelInfo.ForeColor = Color.LightGray;
        }

        private void GetSettingsFromDB()
        {
            if (this._coinSettings == null)
            {
                try
                {
                    this._coinSettings = TotalStorage.Instance.SettingsData.Load<CoinSettings>();
                }
                catch (ObjectNotFoundException)
                {
                    this._coinSettings = new CoinSettings();
                }
            }
        }

        private void CoinAccept(decimal coin, MoneyType moneyType)
        {
            string text = coin.ToString();
            this._uiContext.Post(this.UISynchronizationMethod, text);
        }

        private void RejectCoin(string message, MoneyType type)
        {
            if (string.IsNullOrEmpty(message)) message = "Возврат";
            this._uiContext.Post(this.UISynchronizationMethod, message);
        }

        private void ErrorCoin(byte b, string str)
        {
            if (!string.IsNullOrEmpty(str))
            {
                this._uiContext.Post(this.UISynchronizationMethod, str);
            }
        }

        private void UISynchronizationMethod(object obj)
        {
            if (obj is string)
            {
                var str = obj as string;
                this.textBoxCoins.AppendText(str + Environment.NewLine);
            }
        }

        public void SaveSettigs()
        {
            this.GetSettingsFromDB();
            this._coinSettings.UseCoinAcceptor = this.cbUseAcceptor.Checked;
            if (this.cbUseAcceptor.Checked)
            {
                if (Equipment.Instance.CoinAcceptor != null && Equipment.Instance.CoinAcceptor.IsInitialized)
                {
                    this._coinSettings.Port = Equipment.Instance.CoinAcceptor.Port;
                    this._coinSettings.Protocol = Equipment.Instance.CoinAcceptor.DeviceCategory.ToString();
                    this._coinSettings.Serial = Equipment.Instance.CoinAcceptor.SerialNumber.ToString();
                    this._coinSettings.CodeProduct = Equipment.Instance.CoinAcceptor.ProductCode;
                    this._coinSettings.BaudRate = Equipment.Instance.CoinAcceptor.BaudRate;
                    this._coinSettings.SoftwareVersion = Equipment.Instance.CoinAcceptor.SoftwareVersion;
                }
            }

            TotalStorage.Instance.SettingsData.Store(this._coinSettings);
        }

        #region Windows Form Designer generated code

        private IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                MicroCoinConfig.ReceiveCoinEvent -= this.CoinAccept;
                MicroCoinConfig.RejectCoinEvent -= this.RejectCoin;
                MicroCoinConfig.ErrorCoinEvent -= this.ErrorCoin;
            }

            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            this.AutoScaleMode = AutoScaleMode.Font;

            this.labelState = new System.Windows.Forms.Label();
            this.butStartStop = new System.Windows.Forms.Button();
            this.listBoxPort = new System.Windows.Forms.ListBox();
            this.listBoxProtocol = new System.Windows.Forms.ListBox();
            this.butFind = new System.Windows.Forms.Button();
            this.labelInfo = new System.Windows.Forms.Label();
            this.textBoxCoins = new System.Windows.Forms.TextBox();
            this.butClearTextBox = new System.Windows.Forms.Button();
            this.cbUseAcceptor = new CheckBox();
            this.SuspendLayout();
            //
            // labelState
            //
            this.labelState.AutoSize = true;
            this.labelState.Font = new System.Drawing.Font("Arial", 24F);
            this.labelState.ForeColor = Color.ForestGreen;
            this.labelState.Location = new System.Drawing.Point(10, 20);
            this.labelState.Name = "labelState";
            this.labelState.Size = new System.Drawing.Size(182, 36);
            this.labelState.TabIndex = 0;
            this.labelState.Text = "Состояние:";
            //
            // butStartStop
            //
            this.butStartStop.Location = new System.Drawing.Point(470, 70);
            this.butStartStop.Name = "butStartStop";
            this.butStartStop.Size = new System.Drawing.Size(120, 50);
            this.butStartStop.TabIndex = 5;
            this.butStartStop.Text = "Запуск";
            this.butStartStop.UseVisualStyleBackColor = true;
            this.butStartStop.Click += new EventHandler(this.Button_Click);
            //
            // listBoxPort
            //
            this.listBoxPort.FormattingEnabled = true;
            this.listBoxPort.ItemHeight = 40;
            this.listBoxPort.Location = new System.Drawing.Point(10, 70);
            this.listBoxPort.Name = "listBoxPort";
            this.listBoxPort.Size = new System.Drawing.Size(100, 400);
            this.listBoxPort.TabIndex = 1;
            //
            // listBoxProtocol
            //
            this.listBoxProtocol.FormattingEnabled = true;
            this.listBoxProtocol.ItemHeight = 40;
            this.listBoxProtocol.Location = new System.Drawing.Point(150, 70);
            this.listBoxProtocol.Name = "listBoxProtocol";
            this.listBoxProtocol.Size = new System.Drawing.Size(80, 100);
            this.listBoxProtocol.TabIndex = 2;
            //
            // butFind
            //
            this.butFind.Location = new System.Drawing.Point(270, 70);
            this.butFind.Name = "butFind";
            this.butFind.Size = new System.Drawing.Size(120, 50);
            this.butFind.TabIndex = 4;
            this.butFind.Text = "Найти";
            this.butFind.UseVisualStyleBackColor = true;
            this.butFind.Click += new EventHandler(this.Button_Click);
            //
            // labelInfo
            //
            this.labelInfo.AutoSize = false;
            this.labelInfo.Font = new System.Drawing.Font("Arial", 14F);
            this.labelInfo.ForeColor = Color.Black;
            this.labelInfo.Location = new System.Drawing.Point(220, 200);
            this.labelInfo.Name = "information";
            this.labelInfo.Size = new System.Drawing.Size(150, 50);
            this.labelInfo.TabIndex = 0;
            this.labelInfo.Text = string.Empty;

            //
            // textBoxCoins
            //
            this.textBoxCoins.Location = new System.Drawing.Point(410, 170);
            this.textBoxCoins.Multiline = true;
            this.textBoxCoins.Font = new Font("Arial", 20f, FontStyle.Regular, GraphicsUnit.Point, 204);
            this.textBoxCoins.Name = "textBoxCoins";
            this.textBoxCoins.Size = new System.Drawing.Size(240, 180);
            this.textBoxCoins.TabIndex = 6;
            this.textBoxCoins.ReadOnly = true;
            this.textBoxCoins.ScrollBars = ScrollBars.Vertical;
            //
            // butClearTextBox
            //
            this.butClearTextBox.Location = new System.Drawing.Point(470, 370);
            this.butClearTextBox.Name = "butClearTextBox";
            this.butClearTextBox.Size = new System.Drawing.Size(120, 50);
            this.butClearTextBox.TabIndex = 5;
            this.butClearTextBox.Text = "Очистить";
            this.butClearTextBox.UseVisualStyleBackColor = true;
            this.butClearTextBox.Click += new EventHandler(this.Button_Click);

            //
            // cbUseAcceptor
            //
            this.cbUseAcceptor.AutoSize = true;
            this.cbUseAcceptor.ForeColor = Color.Gray;
            this.cbUseAcceptor.Location = new System.Drawing.Point(10, 5);
            this.cbUseAcceptor.Name = "useCoinAcceptor";
            this.cbUseAcceptor.Text = "Использовать монетоприемник";
            this.cbUseAcceptor.Checked = false;
            this.cbUseAcceptor.CheckedChanged += new EventHandler(this.CheckBox_event);

            //
            // MonetoControl
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(Commons.HorizontalScaling, Commons.VerticalScaling);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.labelState);
            this.Controls.Add(this.labelInfo);
            this.Controls.Add(this.butStartStop);
            this.Controls.Add(this.listBoxPort);
            this.Controls.Add(this.listBoxProtocol);
            this.Controls.Add(this.butFind);
            this.Controls.Add(this.textBoxCoins);
            this.Controls.Add(this.butClearTextBox);
            this.Controls.Add(this.cbUseAcceptor);
            this.Font = new System.Drawing.Font("Arial", 14.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.Margin = new System.Windows.Forms.Padding(6, 5, 6, 5);
            this.Name = "MonetoControl";
            this.Size = new System.Drawing.Size(1221, 961);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
