namespace Terminal.Config.UserControls
{
    partial class CreditCard
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.listBoxPos = new System.Windows.Forms.ListBox();
            this.groupBoxNFC = new System.Windows.Forms.GroupBox();
            this.groupBoxPos = new System.Windows.Forms.GroupBox();
            this.cbUsePos = new System.Windows.Forms.CheckBox();
            this.cbUseNfcReader = new System.Windows.Forms.CheckBox();
            this.tbClosingDayPos = new System.Windows.Forms.TextBox();
            this.labelNfcName = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.labelNfcName = new System.Windows.Forms.Label();
            this.buttonFindNfcReader = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // cbUsePos
            // 
            this.cbUsePos.AutoSize = true;
            this.cbUsePos.ForeColor = System.Drawing.SystemColors.ControlText;
            this.cbUsePos.Location = new System.Drawing.Point(15, 25);
            this.cbUsePos.Name = "cbUsePos";
            this.cbUsePos.Size = new System.Drawing.Size(318, 24);
            this.cbUsePos.TabIndex = 6;
            this.cbUsePos.Text = "Использовать POS-терминал";
            this.cbUsePos.UseVisualStyleBackColor = true;
            this.cbUsePos.CheckedChanged += new System.EventHandler(this.CbUsePos_Click);
            // 
            // cbUseNfcReader
            // 
            this.cbUseNfcReader.AutoSize = true;
            this.cbUseNfcReader.ForeColor = System.Drawing.SystemColors.ControlText;
            this.cbUseNfcReader.Location = new System.Drawing.Point(15, 25);
            this.cbUseNfcReader.Name = "checkBoxUseNfcReader";
            this.cbUseNfcReader.Size = new System.Drawing.Size(318, 24);
            this.cbUseNfcReader.TabIndex = 6;
            this.cbUseNfcReader.Text = "Использовать NFC считыватель карт";
            this.cbUseNfcReader.UseVisualStyleBackColor = true;
            this.cbUseNfcReader.CheckedChanged += new System.EventHandler(this.CbUsePos_Click);
            // 
            // tbClosingDayPos
            // 
            this.tbClosingDayPos.Font = new System.Drawing.Font("Arial", 18F);
            this.tbClosingDayPos.Location = new System.Drawing.Point(115, 57);
            this.tbClosingDayPos.Name = "tbClosingDayPos";
            this.tbClosingDayPos.Size = new System.Drawing.Size(50, 44);
            this.tbClosingDayPos.TabIndex = 0;
            this.tbClosingDayPos.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.tbClosingDayPos.Tag = "время закрытия дня в формате <ЧЧ:ММ>, 24 часовое представление";
            this.tbClosingDayPos.Enabled = false;
            this.tbClosingDayPos.MouseClick += new System.Windows.Forms.MouseEventHandler(this.TextBox_MouseClick);
            // 
            // listBoxPos
            // 
            this.listBoxPos.Font = new System.Drawing.Font("Arial", 18F);
            this.listBoxPos.ForeColor = System.Drawing.Color.Black;
            this.listBoxPos.FormattingEnabled = true;
            this.listBoxPos.ItemHeight = 36;
            this.listBoxPos.Location = new System.Drawing.Point(15, 95);
            this.listBoxPos.Size = new System.Drawing.Size(150, 110);
            this.listBoxPos.Name = "listBoxPos";
            this.listBoxPos.TabIndex = 0;
            this.listBoxPos.Enabled = false;
            // 
            // groupBoxPos
            // 
            this.groupBoxPos.Controls.Add(this.label1);
            this.groupBoxPos.Controls.Add(this.cbUsePos);
            this.groupBoxPos.Controls.Add(this.tbClosingDayPos);
            this.groupBoxPos.Controls.Add(this.listBoxPos);
            this.groupBoxPos.Font = new System.Drawing.Font("Arial", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.groupBoxPos.ForeColor = System.Drawing.Color.Blue;
            this.groupBoxPos.Location = new System.Drawing.Point(20, 20);
            this.groupBoxPos.Name = "groupBoxPos";
            this.groupBoxPos.Size = new System.Drawing.Size(300, 200);
            this.groupBoxPos.TabIndex = 2;
            this.groupBoxPos.TabStop = false;
            this.groupBoxPos.Text = "POS-терминал";
            // 
            // groupBoxNFC
            // 
            this.groupBoxNFC.Controls.Add(this.cbUseNfcReader);
            this.groupBoxNFC.Controls.Add(this.buttonFindNfcReader);
            this.groupBoxNFC.Controls.Add(this.labelNfcName);
            this.groupBoxNFC.Controls.Add(this.label2);
            this.groupBoxNFC.Font = new System.Drawing.Font("Arial", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.groupBoxNFC.ForeColor = System.Drawing.Color.Blue;
            this.groupBoxNFC.Location = new System.Drawing.Point(340, 20);
            this.groupBoxNFC.Name = "groupBoxNFC";
            this.groupBoxNFC.Size = new System.Drawing.Size(300, 200);
            this.groupBoxNFC.TabIndex = 2;
            this.groupBoxNFC.TabStop = false;
            this.groupBoxNFC.Text = "NFC Reader (ACR122U)";
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(15, 60);
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.label1.ForeColor = System.Drawing.SystemColors.ControlText;
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(200, 44);
            this.label1.TabIndex = 7;
            this.label1.Text = "Время закрытия дня";
            // 
            // labelNfcName
            // 
            this.labelNfcName.Location = new System.Drawing.Point(100, 63);
            this.labelNfcName.AutoSize = true;
            this.labelNfcName.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.labelNfcName.ForeColor = System.Drawing.SystemColors.ControlText;
            this.labelNfcName.Name = "labelNfcName";
            this.labelNfcName.Size = new System.Drawing.Size(200, 44);
            this.labelNfcName.TabIndex = 7;
            this.labelNfcName.Text = "<отсутствует>";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.label2.ForeColor = System.Drawing.SystemColors.ControlText;
            this.label2.Location = new System.Drawing.Point(100, 100);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(150, 100);
            this.label2.TabIndex = 2;
            this.label2.Text = "";
            // 
            // buttonFindNfcReader
            // 
            this.buttonFindNfcReader.Location = new System.Drawing.Point(15, 55);
            this.buttonFindNfcReader.Name = "buttonFindNfcReader";
            this.buttonFindNfcReader.Size = new System.Drawing.Size(55, 30);
            this.buttonFindNfcReader.ForeColor = System.Drawing.SystemColors.ControlText;
            this.buttonFindNfcReader.TabIndex = 5;
            this.buttonFindNfcReader.Text = "Поиск";
            this.buttonFindNfcReader.UseVisualStyleBackColor = true;
            this.buttonFindNfcReader.Enabled = false;
            this.buttonFindNfcReader.Click += new System.EventHandler(this.Button_Click);
            // 
            // CreditCard
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(Commons.HorizontalScaling, Commons.VerticalScaling);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Font = new System.Drawing.Font("Arial", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.Controls.Add(this.groupBoxPos);
            this.Controls.Add(this.groupBoxNFC);
            this.Name = "CreditCards";
            this.Size = new System.Drawing.Size(666, 568);
            this.groupBoxPos.ResumeLayout(false);
            this.groupBoxPos.PerformLayout();
            this.groupBoxNFC.ResumeLayout(false);
            this.groupBoxNFC.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
        private System.Windows.Forms.GroupBox groupBoxPos;
        private System.Windows.Forms.GroupBox groupBoxNFC;
        private System.Windows.Forms.ListBox listBoxPos;
        private System.Windows.Forms.CheckBox cbUsePos;
        private System.Windows.Forms.CheckBox cbUseNfcReader;
        private System.Windows.Forms.TextBox tbClosingDayPos;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label labelNfcName;
        private System.Windows.Forms.Button buttonFindNfcReader;
    }
}
