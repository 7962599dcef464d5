/*
 * Modal password prompt that reads the expected password from the stored point settings when it is
 * built. The login and cancel buttons share one click handler, which sets DialogResult to OK on a
 * match, or to Abort on cancel or after the third wrong entry.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Terminal.Entities;
using Terminal.Providers.Storage;

namespace Terminal.Config
{
    public class Enter : Form
    {
        #region Constructor

        public Enter()
        {
            try
            {
                Terminal.Entities.Point point = TotalStorage.Instance.SettingsData.Load<Terminal.Entities.Point>();
                _password = point.ConfigPassword;
            }
            catch (Exception)
            {
                // If loading the stored settings throws, a built-in fallback password is used so
                // the form can still open.
                _password = "1983";
            }

            InitializeComponent();
        }

        #endregion

        #region Fields, enums

        private string _password;
        /// <summary>
        /// Counts wrong entries; a byte is enough because the form closes at three.
        /// </summary>
        private byte _try = 0;

        private Label label1;
        private Button button1;
        private TextBox textBox1;
        private Button butCancel;
        private System.ComponentModel.IContainer components = null;

        #endregion

        #region Events handlers

        private void OnLoad(object sender, EventArgs args) { textBox1.Focus(); }

        private void button1_Click(object sender, EventArgs e)
        {
            Button button = sender as Button;
            // Both buttons are wired to this handler, so the cancel button is told apart by its
            // Name.
            if (button.Name == "butCancel")
            {
                DialogResult = DialogResult.Abort;
                Close();
                return;
            }

            if (textBox1.Text == _password)
            {
                DialogResult = DialogResult.OK;
                Close();
            }
            else
            {
                // The pre-increment counts this miss first: after the first wrong entry, 3 - 1 = 2
                // tries remain, and the third miss takes the else branch and aborts.
                if (++_try < 3)
                {
                    MessageBox.Show(string.Format("Неверный пароль.\nОсталось попыток: {0}", 3 - _try));
                    textBox1.Text = "";
                    textBox1.Focus();
                }
                else
                {
                    MessageBox.Show("Доступ запрещен");
                    DialogResult = DialogResult.Abort;
                    Close();
                }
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
            label1 = new Label();
            button1 = new Button();
            textBox1 = new TextBox();
            butCancel = new Button();
            SuspendLayout();

            label1.AutoSize = true;
            label1.Location = new System.Drawing.Point(50, 43);
            label1.Name = "label1";
            label1.Size = new Size(287, 24);
            label1.TabIndex = 0;
            label1.Text = "Введите 4-х значный пароль";

            button1.Location = new System.Drawing.Point(54, 201);
            button1.Name = "button1";
            button1.Size = new Size(111, 53);
            button1.TabIndex = 2;
            button1.Text = "Войти";
            button1.UseVisualStyleBackColor = true;
            button1.Click += button1_Click;

            textBox1.Font = new Font("Arial", 24F, FontStyle.Regular, GraphicsUnit.Point, 204);
            textBox1.Location = new System.Drawing.Point(137, 87);
            textBox1.Name = "textBox1";
            textBox1.PasswordChar = '$';
            textBox1.Size = new Size(111, 44);
            textBox1.TabIndex = 1;
            textBox1.TextAlign = HorizontalAlignment.Center;

            butCancel.Location = new System.Drawing.Point(226, 201);
            butCancel.Name = "butCancel";
            butCancel.Size = new Size(111, 53);
            butCancel.TabIndex = 3;
            butCancel.Text = "Отмена";
            butCancel.UseVisualStyleBackColor = true;
            butCancel.Click += button1_Click;

            AutoScaleDimensions = new SizeF(12F, 24F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(381, 317);
            Load += OnLoad;
            ControlBox = false;
            Controls.Add(textBox1);
            Controls.Add(butCancel);
            Controls.Add(button1);
            Controls.Add(label1);
            Font = new Font("Arial", 15.75F, FontStyle.Regular, GraphicsUnit.Point, 204);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Margin = new Padding(6, 6, 6, 6);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "Enter";
            ShowIcon = false;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "АВТОРИЗАЦИЯ";
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
    }
}
