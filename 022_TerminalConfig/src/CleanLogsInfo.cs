/*
 * Shows a fixed, read-only help window about how logs are cleaned and how long archiving took on
 * two hardware setups. The constructor builds the controls and then fills the text box, and the OK
 * button closes and disposes the window.
 */
using System;
using System.Windows.Forms;
using Mono.Unix.Native;

using Terminal.Service.Loging;
using Terminal.Service.Settings;

namespace Terminal.Config
{
    public class CleanLogsInfo : Form
    {
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.TextBox textBox1;
        private System.ComponentModel.IContainer components = null;
        public CleanLogsInfo()
        {
            InitializeComponent();

            // The text is assigned after InitializeComponent because textBox1 is created there;
            // assigning it earlier would throw a NullReferenceException.
            textBox1.Text = "Алгоримт чистки логов такой." +
                "\nПри чистке логов нетронутыми остаются только файлы за последние 7 дней, все остальные -  сначала удаляются очень старые файлы (от 3 месяцев давности и выше в зависимости от папки), а потом файлы с расширением .log сжимаются архиватором в .zip/.lzma, после чего исходный файл .log удаляется." +
                "\nПрограмма каждый раз при старте после загрузки через 1 минуту, подсчитывает количество файлов с расширением .log в папке Application." +
                "\nИ на основани настроек высчитывает сколько дней уже не чистились логи. На пример, если в папке 15 файлов с расширением .log, а у вас настроено чистить каждых 10 дней, то значит 15-7=8 - логи не чистились 8 дней и програма не будет их чистить." +
                "\n" +
                "\nЛоги чистятся в фоне не мешая проводить оплаты, в процессе имеющем приоритет ниже среднего." +
                "\nНаибольше времени расходуется на архивирование логов.\nМи проводили контрольный замер архивирования файлов размером в 4,5 Мб на двух апаратных сборках:" +
                "\n" +
                "\n--------------------------------------------------------------------------" +
                "\nЧипсет\t82845/GL" +
                "\nОЗУ, Мб\t496" +
                "\nЦП\t\tIntel Celeron, 2.4 Ггц, 1 ядро" +
                "\n--------------------------------------------------------------------------" +
                "\nЧипсет\tATI Radeon Kabini HD 8280 / R3 series" +
                "\nОЗУ, Мб\t1908" +
                "\nЦП\t\tAMD E2-3000, 1.65 Ггц, 2 ядра" +
                "\n--------------------------------------------------------------------------" +
                "\n\nЕсперименты чистки логов показал, что на первой сборке на архивацю файла ушло 28 секунд, а на второй сборке 8 секунд. При этом увеличения потребеления ОЗУ не было замечено.";
        }

        /// <summary>
        /// Handles the form's only button. After Dispose this instance cannot be shown again, so
        /// callers need a new CleanLogsInfo each time.
        /// </summary>
        private void Button_Click(object sender, EventArgs e)
        {
            Close();
            Dispose();
        }

        /// <summary>
        /// The components container is released only when disposing is true (an explicit Dispose
        /// call, not the finalizer); Form then releases its own window resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Layout is suspended while the controls are configured so it is computed once at the end.
        /// StartPosition is Manual, so the window always opens at 100,100 instead of being centred.
        /// </summary>
        private void InitializeComponent()
        {
            this.button1 = new System.Windows.Forms.Button();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.SuspendLayout();

            this.button1.Location = new System.Drawing.Point(570, 438);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(85, 38);
            this.button1.TabIndex = 0;
            this.button1.Text = "OK";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(Button_Click);

            this.textBox1.BackColor = System.Drawing.SystemColors.Menu;
            this.textBox1.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.textBox1.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.textBox1.Location = new System.Drawing.Point(13, 13);
            this.textBox1.Multiline = true;
            this.textBox1.Name = "textBox1";
            this.textBox1.ReadOnly = true;
            this.textBox1.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.textBox1.Size = new System.Drawing.Size(641, 407);
            this.textBox1.TabIndex = 1;

            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Location = new System.Drawing.Point(100, 100);
            this.ClientSize = new System.Drawing.Size(666, 488);
            this.Font = new System.Drawing.Font("DejaVu Sans", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.Controls.Add(this.textBox1);
            this.Controls.Add(this.button1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Name = "CleanLogsInfo";
            this.Text = "Подробно о чистке логов";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
