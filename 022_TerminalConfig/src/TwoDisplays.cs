/*
 * Dialog that switches the dual-monitor layout by launching the external 2mon_auto command. Each
 * of the three radio buttons runs the command with its own mode argument on click, and the check
 * button runs its test mode on a background task. Failures to launch are shown in an error box.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Terminal.Config
{
    public class TwoDisplays : Form
    {
        private Button butClose;
        private Button butProb;
        private GroupBox groupBox1;
        private RadioButton radioButton3;
        private RadioButton radioButton2;
        private RadioButton radioButton1;
        private System.ComponentModel.IContainer components = null;

        public TwoDisplays()
        {
          InitializeComponent();
        }
        #region Event methods
        private void RadioButton1_CheckedChanged(object sender, EventArgs e)
        {
          try
          {
            // This handler is wired to Click rather than CheckedChanged, so clicking the already
            // selected option starts the command again.
            if (sender == radioButton1)
              Process.Start("2mon_auto","--auto");
            else if (sender == radioButton2)
              Process.Start("2mon_auto","--default");
            else if (sender == radioButton3)
              Process.Start("2mon_auto","--radeon");
          }
          catch (Exception _e)
          {
            MessageBox.Show(_e.Message,"ОШИБКА ПРОГРАММЫ",MessageBoxButtons.OK, MessageBoxIcon.Error);
          }
        }
        #endregion event methods

        #region Button methods
        private void Button_Click(object sender, EventArgs e)
        {
          if (sender == butClose)
          {
            // Closing returns Cancel; no other path in the form sets a result.
            DialogResult = DialogResult.Cancel;
            Close();
          }
          else
          {
            // The started process is neither awaited nor waited on; only a failure to start it is
            // caught.
            Task.Run(() => {
              try
              {
                Process.Start("2mon_auto","--test");
              }
              catch (Exception _e)
              {
                MessageBox.Show(_e.Message,"ОШИБКА ПРОГРАММЫ",MessageBoxButtons.OK, MessageBoxIcon.Error);
              }
            });
          }
        }
        #endregion

        #region Designer
        protected override void Dispose(bool disposing)
        {
          if (disposing && components != null)
            components.Dispose();
          base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
          butClose = new Button();
          butProb = new Button();
          groupBox1 = new GroupBox();
          radioButton1 = new RadioButton();
          radioButton2 = new RadioButton();
          radioButton3 = new RadioButton();
          groupBox1.SuspendLayout();
          SuspendLayout();

          butClose.Location = new Point(220, 200);
          butClose.Name = "butOk";
          butClose.Size = new Size(100, 40);
          butClose.TabIndex = 3;
          butClose.Text = "ЗАКРЫТЬ";
          butClose.UseVisualStyleBackColor = true;
          butClose.Click += Button_Click;

          butProb.Location = new Point(12, 200);
          butProb.Name = "button2";
          butProb.Size = new Size(100, 40);
          butProb.TabIndex = 3;
          butProb.Text = "ПРОВЕРКА";
          butProb.UseVisualStyleBackColor = true;
          butProb.Click += Button_Click;

          groupBox1.Controls.Add(radioButton3);
          groupBox1.Controls.Add(radioButton2);
          groupBox1.Controls.Add(radioButton1);
          groupBox1.Location = new Point(18, 15);
          groupBox1.Name = "groupBox1";
          groupBox1.Size = new Size(300, 150);
          groupBox1.TabIndex = 4;
          groupBox1.TabStop = false;
          groupBox1.Text = "РЕЖИМЫ КОМПОНОВКИ";

          radioButton1.AutoSize = true;
          radioButton1.Location = new Point(12, 25);
          radioButton1.Name = "radioButton1";
          radioButton1.Size = new Size(85, 17);
          radioButton1.TabIndex = 0;
          radioButton1.TabStop = true;
          radioButton1.Text = "Вариант1";
          radioButton1.UseVisualStyleBackColor = true;
          radioButton1.Click += RadioButton1_CheckedChanged;

          radioButton2.AutoSize = true;
          radioButton2.Location = new Point(110, 71);
          radioButton2.Name = "radioButton2";
          radioButton2.Size = new Size(85, 17);
          radioButton2.TabIndex = 0;
          radioButton2.TabStop = true;
          radioButton2.Text = "Вариант2";
          radioButton2.UseVisualStyleBackColor = true;
          radioButton2.Click += RadioButton1_CheckedChanged;

          radioButton3.AutoSize = true;
          radioButton3.Location = new Point(208, 115);
          radioButton3.Name = "radioButton3";
          radioButton3.Size = new Size(85, 17);
          radioButton3.TabIndex = 0;
          radioButton3.TabStop = true;
          radioButton3.Text = "Вариант3";
          radioButton3.UseVisualStyleBackColor = true;
          radioButton3.Click += RadioButton1_CheckedChanged;

          AutoScaleDimensions = new SizeF(9F, 20F);
          AutoScaleMode = AutoScaleMode.Font;
          ClientSize = new Size(335, 253);
          Font = new Font("Arial", 12F, FontStyle.Regular, GraphicsUnit.Point, 204);
          Controls.Add(groupBox1);
          Controls.Add(butProb);
          Controls.Add(butClose);
          FormBorderStyle = FormBorderStyle.FixedDialog;
          ControlBox = false;
          MaximizeBox = false;
          MinimizeBox = false;
          Name = "TwoDisplays";
          ShowIcon = false;
          StartPosition = FormStartPosition.CenterScreen;
          Text = "2 ДИСПЛЕЯ";
          groupBox1.ResumeLayout(false);
          groupBox1.PerformLayout();
          ResumeLayout(false);
        }
        #endregion
    }
}
