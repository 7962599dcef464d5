namespace Terminal.Config.UserControls
{
    partial class ValidatorControl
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
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.butStartStop = new System.Windows.Forms.Button();
            this.listBoxPort = new System.Windows.Forms.ListBox();
            this.listBoxProtocol = new System.Windows.Forms.ListBox();
            this.butFind = new System.Windows.Forms.Button();
            this.checkBox2 = new System.Windows.Forms.CheckBox();
            this.cbReturnBanknoteAlways = new System.Windows.Forms.CheckBox();
            this.cbReturnBanknoteFromQuantity = new System.Windows.Forms.CheckBox();
            this.tbBanknotesToReturnAlways = new System.Windows.Forms.TextBox();
            this.tbBanknotesToReturnFromQuantity = new System.Windows.Forms.TextBox();
            this.tbQuantityToReturn = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // labelState
            // 
            this.labelState.AutoSize = true;
            this.labelState.Font = new System.Drawing.Font("Arial", 24F);
            this.labelState.ForeColor = System.Drawing.Color.ForestGreen;
            this.labelState.Location = new System.Drawing.Point(10, 10);
            this.labelState.Name = "labelState";
            this.labelState.Size = new System.Drawing.Size(182, 36);
            this.labelState.TabIndex = 0;
            this.labelState.Text = "Состояние:";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.ForeColor = System.Drawing.Color.Blue;
            this.label2.Location = new System.Drawing.Point(40, 45);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(53, 22);
            this.label2.TabIndex = 0;
            this.label2.Text = "Порт";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.ForeColor = System.Drawing.Color.Blue;
            this.label3.Location = new System.Drawing.Point(150, 45);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(93, 22);
            this.label3.TabIndex = 0;
            this.label3.Text = "Протокол";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(270, 350);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(93, 22);
            this.label4.TabIndex = 0;
            this.label4.Text = "Лимит";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(380, 350);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(93, 22);
            this.label1.TabIndex = 0;
            this.label1.Text = "Банкноты";
            // 
            // butStartStop
            // 
            this.butStartStop.Location = new System.Drawing.Point(470, 70);
            this.butStartStop.Name = "butStartStop";
            this.butStartStop.Size = new System.Drawing.Size(120, 50);
            this.butStartStop.TabIndex = 5;
            this.butStartStop.Text = "Запуск";
            this.butStartStop.UseVisualStyleBackColor = true;
            this.butStartStop.Click += new System.EventHandler(this.button1_Click);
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
            this.listBoxProtocol.Size = new System.Drawing.Size(60, 200);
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
            this.butFind.Click += new System.EventHandler(this.button1_Click);
            // 
            // checkBox2
            // 
            this.checkBox2.AutoSize = true;
            this.checkBox2.Location = new System.Drawing.Point(270, 195);
            this.checkBox2.Name = "checkBox2";
            this.checkBox2.Size = new System.Drawing.Size(458, 26);
            this.checkBox2.TabIndex = 3;
            this.checkBox2.Text = "Проверять купюроприемник на прием денег каждые 30 мин\n(для физически устаревших купюроприемников)";
            this.checkBox2.UseVisualStyleBackColor = true;
            // 
            // cbReturnBanknoteAlways
            // 
            this.cbReturnBanknoteAlways.AutoSize = true;
            this.cbReturnBanknoteAlways.Location = new System.Drawing.Point(270, 250);
            this.cbReturnBanknoteAlways.Name = "cbReturnBanknoteAlways";
            this.cbReturnBanknoteAlways.Size = new System.Drawing.Size(206, 26);
            this.cbReturnBanknoteAlways.TabIndex = 3;
            this.cbReturnBanknoteAlways.Text = "Всегда возвращать купюры";
            this.cbReturnBanknoteAlways.UseVisualStyleBackColor = true;
            this.cbReturnBanknoteAlways.CheckedChanged += new System.EventHandler(this.cbReturnBanknote_CheckedChanged);
            // 
            // cbReturnBanknoteFromQuantity
            // 
            this.cbReturnBanknoteFromQuantity.AutoSize = true;
            this.cbReturnBanknoteFromQuantity.Location = new System.Drawing.Point(270, 300);
            this.cbReturnBanknoteFromQuantity.Name = "cbReturnBanknoteFromQuantity";
            this.cbReturnBanknoteFromQuantity.Size = new System.Drawing.Size(206, 26);
            this.cbReturnBanknoteFromQuantity.TabIndex = 3;
            this.cbReturnBanknoteFromQuantity.Text = "Возвращать купюры при достижении указаного лимита\nв открытой инкассации (купюры из списка выше будут учтены)";
            this.cbReturnBanknoteFromQuantity.UseVisualStyleBackColor = true;
            this.cbReturnBanknoteFromQuantity.CheckedChanged += new System.EventHandler(this.cbReturnBanknote_CheckedChanged);
            // 
            // tbBanknotesToReturnAlways
            // 
            this.tbBanknotesToReturnAlways.Enabled = false;
            this.tbBanknotesToReturnAlways.Font = new System.Drawing.Font("Arial", 18F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.tbBanknotesToReturnAlways.Location = new System.Drawing.Point(440, 248);
            this.tbBanknotesToReturnAlways.Name = "tbBanknotesToReturnAlways";
            this.tbBanknotesToReturnAlways.Size = new System.Drawing.Size(160, 30);
            this.tbBanknotesToReturnAlways.TabIndex = 6;
            this.tbBanknotesToReturnAlways.Tag = "Введите через запятую без пробелов";
            this.tbBanknotesToReturnAlways.Click += new System.EventHandler(this.TextBox_Click);
            this.tbBanknotesToReturnAlways.TextChanged += new System.EventHandler(this.tbBanknotes_TextChanged);
            // 
            // tbBanknotesToReturnFromQuantity
            // 
            this.tbBanknotesToReturnFromQuantity.Enabled = false;
            this.tbBanknotesToReturnFromQuantity.Font = new System.Drawing.Font("Arial", 18F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.tbBanknotesToReturnFromQuantity.Location = new System.Drawing.Point(440, 348);
            this.tbBanknotesToReturnFromQuantity.Name = "tbBanknotesToReturnFromQuantity";
            this.tbBanknotesToReturnFromQuantity.Size = new System.Drawing.Size(160, 30);
            this.tbBanknotesToReturnFromQuantity.TabIndex = 6;
            this.tbBanknotesToReturnFromQuantity.Tag = "Введите через запятую без пробелов";
            this.tbBanknotesToReturnFromQuantity.Click += new System.EventHandler(this.TextBox_Click);
            this.tbBanknotesToReturnFromQuantity.TextChanged += new System.EventHandler(this.tbBanknotes_TextChanged);
            // 
            // tbQuantityToReturn
            // 
            this.tbQuantityToReturn.Enabled = false;
            this.tbQuantityToReturn.Font = new System.Drawing.Font("Arial", 18F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.tbQuantityToReturn.Location = new System.Drawing.Point(310, 348);
            this.tbQuantityToReturn.Name = "tbQuantityToReturn";
            this.tbQuantityToReturn.Size = new System.Drawing.Size(40, 30);
            this.tbQuantityToReturn.TabIndex = 6;
            this.tbQuantityToReturn.Tag = "Введите через запятую без пробелов";
            this.tbQuantityToReturn.Click += new System.EventHandler(this.TextBox_Click);
            this.tbQuantityToReturn.TextChanged += new System.EventHandler(this.tbBanknotes_TextChanged);
            // 
            // ValidatorControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(Commons.HorizontalScaling, Commons.VerticalScaling);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.tbBanknotesToReturnAlways);
            this.Controls.Add(this.tbBanknotesToReturnFromQuantity);
            this.Controls.Add(this.tbQuantityToReturn);
            this.Controls.Add(this.cbReturnBanknoteAlways);
            this.Controls.Add(this.cbReturnBanknoteFromQuantity);
            this.Controls.Add(this.checkBox2);
            this.Controls.Add(this.listBoxProtocol);
            this.Controls.Add(this.listBoxPort);
            this.Controls.Add(this.butFind);
            this.Controls.Add(this.butStartStop);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.labelState);
            this.Font = new System.Drawing.Font("Arial", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.Margin = new System.Windows.Forms.Padding(6, 5, 6, 5);
            this.Name = "ValidatorControl";
            this.Size = new System.Drawing.Size(1221, 961);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Label labelState;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Button butStartStop;
        private System.Windows.Forms.ListBox listBoxPort;
        private System.Windows.Forms.ListBox listBoxProtocol;
        private System.Windows.Forms.Button butFind;
        private System.Windows.Forms.CheckBox checkBox2;
        private System.Windows.Forms.CheckBox cbReturnBanknoteAlways;
        private System.Windows.Forms.CheckBox cbReturnBanknoteFromQuantity;
        private System.Windows.Forms.TextBox tbBanknotesToReturnAlways;
        private System.Windows.Forms.TextBox tbBanknotesToReturnFromQuantity;
        private System.Windows.Forms.TextBox tbQuantityToReturn;
    }
}
