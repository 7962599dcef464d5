/*
 * Dialog for the log-cleaning settings. The constructor loads current values from
 * ApplicationConfig, the checkbox switches between manual cleaning and the two automatic spinners,
 * and GetData returns the controls' state as a new LogsCleaning. The info button opens a help
 * dialog and leaves this one open.
 */
using System;
using System.Windows.Forms;
using Terminal.Config.UserControls;
using Terminal.Entities;
using Terminal.Service.Settings;

namespace Terminal.Config
{
    public class CleanLogs : Form
    {
        private CheckBox checkBoxUserCleaning;
        private Label label1;
        private Spin spinTimeout;
        private Label label2;
        private Label label3;
        private Spin spinPeriod;
        private Button butOk;
        private Button butCancel;
        private Button butInfo;
        private global::System.ComponentModel.IContainer components = null;

        public CleanLogs()
        {
            this.InitializeComponent();

            checkBoxUserCleaning.Checked = ApplicationConfig.Instance.OtherSettings.LogsCleaning.UserCleaning;
            if(checkBoxUserCleaning.Checked) spinPeriod.Enabled = spinTimeout.Enabled = false;
            spinPeriod.Value = ApplicationConfig.Instance.OtherSettings.LogsCleaning.Period;
            spinTimeout.Value = ApplicationConfig.Instance.OtherSettings.LogsCleaning.Timeout;
        }

        /// <summary>
        /// OK and Cancel set DialogResult before closing. The info button returns early so that
        /// this form stays open.
        /// </summary>
        private void Button_Click(object sender, EventArgs e)
        {
            if (sender == butInfo)
            {
                CleanLogsInfo cli = new CleanLogsInfo();
                cli.ShowDialog();
                return;
            }

            if (sender == butOk) DialogResult = System.Windows.Forms.DialogResult.OK;
            else if (sender == butCancel) DialogResult = System.Windows.Forms.DialogResult.Cancel;
            Close();
        }

        private void CheckBoxUserCleaning_CheckedChanged(object sender, EventArgs e)
        {
            if (checkBoxUserCleaning.Checked) spinPeriod.Enabled = spinTimeout.Enabled = false;
            else spinPeriod.Enabled = spinTimeout.Enabled = true;
        }

        /// <summary>
        /// Values are read even after Cancel, and saving them is up to the caller. Spin values are
        /// cast to byte. The designer sets timeout to 5–30 in steps of 5 and period to 7–28 in
        /// steps of 3.
        /// </summary>
        public LogsCleaning GetData()
        {
            LogsCleaning data = new LogsCleaning();
            data.UserCleaning = checkBoxUserCleaning.Checked;
            data.Timeout = (byte)spinTimeout.Value;
            data.Period = (byte)spinPeriod.Value;

            return data;
        }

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
            this.checkBoxUserCleaning = new CheckBox();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.butOk = new System.Windows.Forms.Button();
            this.butCancel = new System.Windows.Forms.Button();
            this.butInfo = new System.Windows.Forms.Button();
            this.spinPeriod = new Spin();
            this.spinTimeout = new Spin();
            this.SuspendLayout();
            //
            // checkBoxUserCleaning
            //
            this.checkBoxUserCleaning.AutoSize = true;
            this.checkBoxUserCleaning.Location = new System.Drawing.Point(13, 13);
            this.checkBoxUserCleaning.Name = "checkBox1";
            this.checkBoxUserCleaning.Size = new System.Drawing.Size(262, 17);
            this.checkBoxUserCleaning.TabIndex = 0;
            this.checkBoxUserCleaning.Text = "Я сам буду чистить логи (командой с портала)";
            this.checkBoxUserCleaning.UseVisualStyleBackColor = true;
            this.checkBoxUserCleaning.CheckedChanged += new EventHandler(this.CheckBoxUserCleaning_CheckedChanged);
            //
            // label1
            //
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(10, 82);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(118, 13);
            this.label1.TabIndex = 1;
            this.label1.Text = "Чистить раз в";
            //
            // label3
            //
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(230, 82);
            this.label3.Name = "label1";
            this.label3.Size = new System.Drawing.Size(118, 13);
            this.label3.TabIndex = 1;
            this.label3.Text = "дней";
            //
            // label2
            //
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(10, 174);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(186, 13);
            this.label2.TabIndex = 2;
            this.label2.Text = "Выделеное время на чистку, минут";
            //
            // butOk
            //
            this.butOk.Location = new System.Drawing.Point(313, 245);
            this.butOk.Name = "butOk";
            this.butOk.Size = new System.Drawing.Size(85, 38);
            this.butOk.TabIndex = 3;
            this.butOk.Text = "OK";
            this.butOk.UseVisualStyleBackColor = true;
            this.butOk.Click += new EventHandler(this.Button_Click);
            //
            // butCancel
            //
            this.butCancel.Location = new System.Drawing.Point(414, 245);
            this.butCancel.Name = "button2";
            this.butCancel.Size = new System.Drawing.Size(85, 38);
            this.butCancel.TabIndex = 3;
            this.butCancel.Text = "Отмена";
            this.butCancel.UseVisualStyleBackColor = true;
            this.butCancel.Click += new EventHandler(this.Button_Click);
            //
            //butInfo
            //
            this.butInfo.Location = new System.Drawing.Point(467, 13);
            this.butInfo.Name = "butInfo";
            this.butInfo.Size = new System.Drawing.Size(32, 32);
            this.butInfo.TabIndex = 4;
            this.butInfo.Text = "?";
            this.butInfo.UseVisualStyleBackColor = true;
            this.butInfo.Click += new EventHandler(this.Button_Click);
            //
            // spinTimeout
            //
            this.spinTimeout.Font = new System.Drawing.Font("Arial", 30F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.spinTimeout.Increment = 5;
            this.spinTimeout.Location = new System.Drawing.Point(273, 150);
            this.spinTimeout.Margin = new System.Windows.Forms.Padding(11, 10, 11, 10);
            this.spinTimeout.Maximum = 30;
            this.spinTimeout.Minimum = 5;
            this.spinTimeout.Name = "spinTimeout";
            this.spinTimeout.Size = new System.Drawing.Size(122, 64);
            this.spinTimeout.TabIndex = 1;
            this.spinTimeout.Value = 15;
            this.spinTimeout.WidthTextField = 60;
            //
            // spinPeriod
            //
            this.spinPeriod.Font = new System.Drawing.Font("Arial", 30F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.spinPeriod.Increment = 3;
            this.spinPeriod.Location = new System.Drawing.Point(110, 65);
            this.spinPeriod.Margin = new System.Windows.Forms.Padding(11, 10, 11, 10);
            this.spinPeriod.Maximum = 28;
            this.spinPeriod.Minimum = 7;
            this.spinPeriod.Name = "spinPeriod";
            this.spinPeriod.Size = new System.Drawing.Size(122, 64);
            this.spinPeriod.TabIndex = 1;
            this.spinPeriod.Value = 5;
            this.spinPeriod.WidthTextField = 60;
            //
            // CleanLogs
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(511, 303);
            this.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.Controls.Add(this.butInfo);
            this.Controls.Add(this.butCancel);
            this.Controls.Add(this.butOk);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.checkBoxUserCleaning);
            this.Controls.Add(this.spinPeriod);
            this.Controls.Add(this.spinTimeout);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Location = new System.Drawing.Point(100, 100);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CleanLogs";
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "Чистка логов";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
