/*
 * A dialog for three modem network settings held in Spin controls: tries per cycle, cycles before
 * reboot, and minutes on the reserve connection. Each constructor snapshots the control values. If
 * the form closes without Apply, OnClosed writes the snapshot back, so Values() read afterwards
 * returns the starting values. Apply sets DialogResult to OK before closing, which keeps the
 * edits.
 */
using System.Windows.Forms;

namespace Terminal.Config
{
    public class NetworkParams : Form
    {
        private int _tries;
        private int _cycles;
        private int _minutes;

        private UserControls.Spin spinMinutesWorkReserveConnection;
        private System.Windows.Forms.Label label1;
        private UserControls.Spin spinQuantityCyclesUpToReboot;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label3;
        private UserControls.Spin spinTriesDuringCycle;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Button butApply;
        private System.ComponentModel.IContainer components = null;
        
        public NetworkParams()
        {
            InitializeComponent();
            _tries = spinTriesDuringCycle.Value;
            _cycles = spinQuantityCyclesUpToReboot.Value;
            _minutes = spinMinutesWorkReserveConnection.Value;
        }

        public NetworkParams(int tries, int cycles, int minutes)
        {
            InitializeComponent();
            // The snapshot below is read back from the controls rather than taken from the
            // arguments, so it matches what the controls actually hold.
            spinTriesDuringCycle.Value = tries;
            spinQuantityCyclesUpToReboot.Value = cycles;
            spinMinutesWorkReserveConnection.Value = minutes;
            _tries = spinTriesDuringCycle.Value;
            _cycles = spinQuantityCyclesUpToReboot.Value;
            _minutes = spinMinutesWorkReserveConnection.Value;
        }


        private void OnClosed(object sender, FormClosedEventArgs args)
        {
            // Only a close through Apply keeps the edited values; any other close, such as the
            // window's close box, restores the snapshot.
            if (DialogResult == DialogResult.OK) return;

            spinTriesDuringCycle.Value = _tries;
            spinQuantityCyclesUpToReboot.Value = _cycles;
            spinMinutesWorkReserveConnection.Value = _minutes;
        }

        private void butApply_Click(object sender, System.EventArgs e)
        {
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// The array always has this order: tries per cycle, cycles before reboot, minutes on the
        /// reserve connection.
        /// </summary>
        public int[] Values()
        {
            return new int[] { spinTriesDuringCycle.Value, spinQuantityCyclesUpToReboot.Value, spinMinutesWorkReserveConnection.Value };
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
            this.spinMinutesWorkReserveConnection = new Terminal.Config.UserControls.Spin();
            this.label1 = new System.Windows.Forms.Label();
            this.spinQuantityCyclesUpToReboot = new Terminal.Config.UserControls.Spin();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.spinTriesDuringCycle = new Terminal.Config.UserControls.Spin();
            this.label4 = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.butApply = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // spinMinutesWorkReserveConnection
            // 
            this.spinMinutesWorkReserveConnection.Font = new System.Drawing.Font("Arial", 30F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.spinMinutesWorkReserveConnection.Increment = 1;
            this.spinMinutesWorkReserveConnection.Location = new System.Drawing.Point(275, 39);
            this.spinMinutesWorkReserveConnection.Margin = new System.Windows.Forms.Padding(11, 10, 11, 10);
            this.spinMinutesWorkReserveConnection.Maximum = 300;
            this.spinMinutesWorkReserveConnection.Minimum = 5;
            this.spinMinutesWorkReserveConnection.Name = "spinMinutesWorkReserveConnection";
            this.spinMinutesWorkReserveConnection.Size = new System.Drawing.Size(142, 64);
            this.spinMinutesWorkReserveConnection.TabIndex = 1;
            this.spinMinutesWorkReserveConnection.Value = 60;
            this.spinMinutesWorkReserveConnection.WidthTextField = 80;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 254);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(287, 20);
            this.label1.TabIndex = 100;
            this.label1.Text = "Количество циклов до перезагрузки";
            // 
            // spinQuantityCyclesUpToReboot
            // 
            this.spinQuantityCyclesUpToReboot.Font = new System.Drawing.Font("Arial", 30F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.spinQuantityCyclesUpToReboot.Increment = 1;
            this.spinQuantityCyclesUpToReboot.Location = new System.Drawing.Point(312, 233);
            this.spinQuantityCyclesUpToReboot.Margin = new System.Windows.Forms.Padding(11, 10, 11, 10);
            this.spinQuantityCyclesUpToReboot.Maximum = 9;
            this.spinQuantityCyclesUpToReboot.Minimum = 0;
            this.spinQuantityCyclesUpToReboot.Name = "spinQuantityCyclesUpToReboot";
            this.spinQuantityCyclesUpToReboot.Size = new System.Drawing.Size(102, 64);
            this.spinQuantityCyclesUpToReboot.TabIndex = 3;
            this.spinQuantityCyclesUpToReboot.Value = 1;
            this.spinQuantityCyclesUpToReboot.WidthTextField = 40;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(12, 50);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(196, 20);
            this.label2.TabIndex = 100;
            this.label2.Text = "Время работы в минутах";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(12, 75);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(204, 20);
            this.label3.TabIndex = 100;
            this.label3.Text = "резервного подключения";
            // 
            // spinTriesDuringCycle
            // 
            this.spinTriesDuringCycle.Font = new System.Drawing.Font("Arial", 30F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.spinTriesDuringCycle.Increment = 1;
            this.spinTriesDuringCycle.Location = new System.Drawing.Point(312, 135);
            this.spinTriesDuringCycle.Margin = new System.Windows.Forms.Padding(11, 10, 11, 10);
            this.spinTriesDuringCycle.Maximum = 9;
            this.spinTriesDuringCycle.Minimum = 0;
            this.spinTriesDuringCycle.Name = "spinTryesDuringCycle";
            this.spinTriesDuringCycle.Size = new System.Drawing.Size(102, 64);
            this.spinTriesDuringCycle.TabIndex = 2;
            this.spinTriesDuringCycle.Value = 3;
            this.spinTriesDuringCycle.WidthTextField = 40;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(11, 145);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(258, 20);
            this.label4.TabIndex = 100;
            this.label4.Text = "Количество попыток в пределах";
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(11, 168);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(298, 20);
            this.label5.TabIndex = 100;
            this.label5.Text = "1-го цикла для каждого подключения";
            // 
            // butApply
            // 
            this.butApply.BackColor = System.Drawing.Color.Lavender;
            this.butApply.Location = new System.Drawing.Point(16, 346);
            this.butApply.Name = "butApply";
            this.butApply.Size = new System.Drawing.Size(111, 44);
            this.butApply.TabIndex = 0;
            this.butApply.Text = "Применить";
            this.butApply.UseVisualStyleBackColor = false;
            this.butApply.Focus();
            this.butApply.Click += new System.EventHandler(this.butApply_Click);
            // 
            // NetworkParams
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(435, 402);
            this.Controls.Add(this.butApply);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.spinTriesDuringCycle);
            this.Controls.Add(this.spinQuantityCyclesUpToReboot);
            this.Controls.Add(this.spinMinutesWorkReserveConnection);
            this.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.BackColor = System.Drawing.Color.Ivory;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "NetworkParams";
            this.Text = "Параметры сети при использовании модема";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.OnClosed);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
