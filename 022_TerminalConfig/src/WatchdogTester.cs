/*
 * A test dialog that power-cycles the bill validator or the modem through a watchdog device. It
 * works either through the sound output, using SoundWatchdog.BreakPort with a port number, or
 * through the serial link, using SerialWatchdog.Disconnect with a port and a duration taken from
 * the spin. All three buttons share OnButtonClick, which picks the device from the button and the
 * mode from the radio buttons. Device calls run on thread-pool tasks, and replies reach textBox1
 * through SetInvockedValue, which marshals them to the UI thread. Closing disposes the serial
 * watchdog if one was created.
 */
using Belsaren.Device.Watchdog;
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Terminal.Config
{
    public partial class WatchdogTester : Form
    {
        /// <summary>
        /// Port numbers passed to the watchdog: the bill validator uses 3 in both modes, while the
        /// modem uses 2 over the serial link and 4 over the sound output.
        /// </summary>
        private const byte BillValidatorPort = 3;
        private const byte ModemSerialPort = 2;
        private const byte ModemSoundPort = 4;

        /// <summary>
        /// Used only after InitSerial reports success; disposed by the close button.
        /// </summary>
        SerialWatchdog _serialWatchdog;
        private System.Windows.Forms.GroupBox groupBoxTypeW;
        private System.Windows.Forms.RadioButton rbSoundW;
        private System.Windows.Forms.RadioButton rbSerialW;
        private UserControls.Spin spinDurationDisconnectingMw;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.Button butResetModem;
        private System.Windows.Forms.Button butResetBV;
        private System.Windows.Forms.Button butClose;
        private TextBox textBox1;
        private System.ComponentModel.IContainer components = null;

        public WatchdogTester()
        {
            InitializeComponent();
        }

        private void OnButtonClick(object sender, EventArgs e)
        {
            if (sender == butClose)
            {
                if (_serialWatchdog != null)
                    _serialWatchdog.Dispose();
                Close();
            }
            else if (sender == butResetBV)
            {
                // Clears output from the previous run; serial replies are appended after this.
                textBox1.Text = string.Empty;
                if (rbSerialW.Checked)
                {
                    // Fire-and-forget task: an exception is logged as a warning, and nothing is
                    // written to the text box for it.
                    Task.Run(() =>
                    {
                        try
                        {
                            if (InitSerial())
                            {
                                // The spin ranges from 4 to 12 seconds, so the cast to byte cannot
                                // overflow.
                                var res = _serialWatchdog.Disconnect(BillValidatorPort, (byte)spinDurationDisconnectingMw.Value);
                                SetInvockedValue("\nКоманда послана");
                                // The reply is appended only when the device returned non-empty
                                // text.
                                if (!string.IsNullOrEmpty(res))
                                    SetInvockedValue("\n Ответ: " + res);
                            }
                            else
                            {
                                SetInvockedValue("\nУстройство не найдено");
                            }
                        }
                        catch (Exception ex)
                        {
                            Service.Loging.Logs.AppError.Warning(ex.ToString());
                            return;
                        }
                        
                    });
                }
                else
                {
                    // The sound path gets no reply, so the message is shown before the task
                    // starts.
                    textBox1.Text = "Сигнал послан";
                    Task.Run(() =>
                    {
                        try
                        {
                            Belsaren.Device.Watchdog.SoundWatchdog.BreakPort(BillValidatorPort);
                        }
                        catch (Exception ex)
                        {
                            Service.Loging.Logs.AppError.Warning(ex.ToString());
                            return;
                        }
                    });
                }
            }
            else if (sender == butResetModem)
            {
                textBox1.Text = string.Empty;
                // Same flow as the bill validator branch, using the modem's serial and sound port
                // numbers.
                if (rbSerialW.Checked)
                {
                    Task.Run(() =>
                    {
                        try
                        {
                            if (InitSerial())
                            {
                                var res = _serialWatchdog.Disconnect(ModemSerialPort, (byte)spinDurationDisconnectingMw.Value);
                                SetInvockedValue("\nКоманда послана");
                                if (!string.IsNullOrEmpty(res))
                                    SetInvockedValue("\nОтвет: " + res);
                            }
                            else
                            {
                                SetInvockedValue("\nУстройство не найдено");
                            }
                        }
                        catch (Exception ex)
                        {
                            Service.Loging.Logs.AppError.Warning(ex.ToString());
                            return;
                        }
                    });
                }
                else
                {
                    textBox1.Text = "Сигнал послан";
                    Task.Run(() =>
                    {
                        try
                        {
                            Belsaren.Device.Watchdog.SoundWatchdog.BreakPort(ModemSoundPort);
                        }
                        catch (Exception ex)
                        {
                            Service.Loging.Logs.AppError.Warning(ex.ToString());
                            return;
                        }
                    });
                }

            }

        }

        /// <summary>
        /// Invoke blocks the worker until the UI thread runs the lambda, which re-enters this
        /// method where InvokeRequired is false and appends the text.
        /// </summary>
        void SetInvockedValue(string text)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(() => { SetInvockedValue(text); }));
            }
            else
                textBox1.Text += text;
        }

        /// <summary>
        /// BreakPort takes no duration, so the duration controls are disabled in sound mode; the
        /// designer starts them disabled to match rbSoundW being checked.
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
        /// Освободить все используемые ресурсы.
        /// </summary>
        /// <param name="disposing">истинно, если управляемый ресурс должен быть удален; иначе ложно.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #region Код, автоматически созданный конструктором форм Windows

        /// <summary>
        /// Требуемый метод для поддержки конструктора — не изменяйте 
        /// содержимое этого метода с помощью редактора кода.
        /// </summary>
        private void InitializeComponent()
        {
            this.groupBoxTypeW = new System.Windows.Forms.GroupBox();
            this.rbSoundW = new System.Windows.Forms.RadioButton();
            this.rbSerialW = new System.Windows.Forms.RadioButton();
            this.spinDurationDisconnectingMw = new Terminal.Config.UserControls.Spin();
            this.label8 = new System.Windows.Forms.Label();
            this.butResetModem = new System.Windows.Forms.Button();
            this.butResetBV = new System.Windows.Forms.Button();
            this.butClose = new System.Windows.Forms.Button();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.groupBoxTypeW.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBoxTypeW
            // 
            this.groupBoxTypeW.Controls.Add(this.rbSoundW);
            this.groupBoxTypeW.Controls.Add(this.rbSerialW);
            this.groupBoxTypeW.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.groupBoxTypeW.ForeColor = System.Drawing.Color.Black;
            this.groupBoxTypeW.Location = new System.Drawing.Point(12, 12);
            this.groupBoxTypeW.Name = "groupBoxTypeW";
            this.groupBoxTypeW.Size = new System.Drawing.Size(150, 100);
            this.groupBoxTypeW.TabIndex = 19;
            this.groupBoxTypeW.TabStop = false;
            this.groupBoxTypeW.Text = "Управление";
            // 
            // rbSoundW
            // 
            this.rbSoundW.AutoSize = true;
            this.rbSoundW.Checked = true;
            this.rbSoundW.ForeColor = System.Drawing.SystemColors.ControlText;
            this.rbSoundW.Location = new System.Drawing.Point(10, 23);
            this.rbSoundW.Name = "rbSoundW";
            this.rbSoundW.Size = new System.Drawing.Size(125, 24);
            this.rbSoundW.TabIndex = 0;
            this.rbSoundW.TabStop = true;
            this.rbSoundW.Text = "Аудио выход";
            this.rbSoundW.UseVisualStyleBackColor = true;
            this.rbSoundW.CheckedChanged += new System.EventHandler(this.RbSoundW_CheckedChanged);
            // 
            // rbSerialW
            // 
            this.rbSerialW.AutoSize = true;
            this.rbSerialW.ForeColor = System.Drawing.SystemColors.ControlText;
            this.rbSerialW.Location = new System.Drawing.Point(10, 63);
            this.rbSerialW.Name = "rbSerialW";
            this.rbSerialW.Size = new System.Drawing.Size(102, 24);
            this.rbSerialW.TabIndex = 0;
            this.rbSerialW.TabStop = true;
            this.rbSerialW.Text = "USB-порт";
            this.rbSerialW.UseVisualStyleBackColor = true;
            // 
            // spinDurationDisconnectingMw
            // 
            this.spinDurationDisconnectingMw.Enabled = false;
            this.spinDurationDisconnectingMw.Font = new System.Drawing.Font("Arial", 30F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.spinDurationDisconnectingMw.Increment = 1;
            this.spinDurationDisconnectingMw.Location = new System.Drawing.Point(213, 52);
            this.spinDurationDisconnectingMw.Margin = new System.Windows.Forms.Padding(11, 10, 11, 10);
            this.spinDurationDisconnectingMw.Maximum = 12;
            this.spinDurationDisconnectingMw.Minimum = 4;
            this.spinDurationDisconnectingMw.Name = "spinDurationDisconnectingMw";
            this.spinDurationDisconnectingMw.Size = new System.Drawing.Size(122, 64);
            this.spinDurationDisconnectingMw.TabIndex = 21;
            this.spinDurationDisconnectingMw.Value = 8;
            this.spinDurationDisconnectingMw.WidthTextField = 60;
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Enabled = false;
            this.label8.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.label8.ForeColor = System.Drawing.Color.Black;
            this.label8.Location = new System.Drawing.Point(179, 22);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(214, 20);
            this.label8.TabIndex = 20;
            this.label8.Text = "Длительность сброса, сек.";
            // 
            // butResetModem
            // 
            this.butResetModem.Font = new System.Drawing.Font("Arial", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.butResetModem.Location = new System.Drawing.Point(12, 280);
            this.butResetModem.Name = "butResetModem";
            this.butResetModem.Size = new System.Drawing.Size(124, 53);
            this.butResetModem.TabIndex = 22;
            this.butResetModem.Text = "Сбросить модем";
            this.butResetModem.UseVisualStyleBackColor = true;
            this.butResetModem.Click += new System.EventHandler(this.OnButtonClick);
            // 
            // butResetBV
            // 
            this.butResetBV.Font = new System.Drawing.Font("Arial", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.butResetBV.Location = new System.Drawing.Point(142, 280);
            this.butResetBV.Name = "butResetBV";
            this.butResetBV.Size = new System.Drawing.Size(124, 53);
            this.butResetBV.TabIndex = 22;
            this.butResetBV.Text = "Сбросить купюроприемник";
            this.butResetBV.UseVisualStyleBackColor = true;
            this.butResetBV.Click += new System.EventHandler(this.OnButtonClick);
            // 
            // butClose
            // 
            this.butClose.Font = new System.Drawing.Font("Arial", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.butClose.Location = new System.Drawing.Point(272, 280);
            this.butClose.Name = "butClose";
            this.butClose.Size = new System.Drawing.Size(124, 53);
            this.butClose.TabIndex = 22;
            this.butClose.Text = "Закрыть";
            this.butClose.UseVisualStyleBackColor = true;
            this.butClose.Click += new System.EventHandler(this.OnButtonClick);
            // 
            // textBox1
            // 
            this.textBox1.Location = new System.Drawing.Point(12, 131);
            this.textBox1.Multiline = true;
            this.textBox1.Name = "textBox1";
            this.textBox1.ScrollBars = System.Windows.Forms.ScrollBars.Horizontal;
            this.textBox1.Size = new System.Drawing.Size(381, 130);
            this.textBox1.TabIndex = 23;
            // 
            // WatchdogTester
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(407, 375);
            this.ControlBox = false;
            this.Controls.Add(this.textBox1);
            this.Controls.Add(this.butClose);
            this.Controls.Add(this.butResetBV);
            this.Controls.Add(this.butResetModem);
            this.Controls.Add(this.spinDurationDisconnectingMw);
            this.Controls.Add(this.label8);
            this.Controls.Add(this.groupBoxTypeW);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "WatchdogTester";
            this.Text = "WatchdogTester";
            this.groupBoxTypeW.ResumeLayout(false);
            this.groupBoxTypeW.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
