/*
 * An on-screen keyboard dialog. The constructor builds a text field (a masked HH:MM field for
 * TimeEuropean, a plain box otherwise), a grid of character buttons laid out from Keys, and Shift,
 * Backspace, clear, OK and Cancel buttons. Keys append to the end of the field and erase from its
 * end. After the dialog closes with OK, the caller reads the result through GetText.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Terminal.Config
{
    /// <summary>
    /// Экранная клавиатура для сенсорного экрана: правит переданный текст, подсказка - в заголовке.
    /// </summary>
    public class KeyBoard : Form
    {
        public enum KeyBoardMaskType
        {
            /// <summary>
            /// Время в формате ЧЧ:ММ
            /// </summary>
            TimeEuropean
        }

        /// <summary>
        /// Each character gets one button, in this order. The space becomes a wider button labelled
        /// with a word.
        /// </summary>
        private const string Keys = "1234567890ЙЦУКЕНГШЩЗХЇФІВАПРОЛДЖЄЯЧСМИТЬБЮQWERTYUIOPASDFGHJKLZXCVBNM.,-_@:/ ";

        private readonly TextBoxBase textBox;
        /// <summary>
        /// Shift starts on, so letters are typed in upper case until it is toggled.
        /// </summary>
        private bool _shift = true;

        public KeyBoard(string text, string caption)
            : this(text, caption, null)
        {
        }

        public KeyBoard(string text, string caption, KeyBoardMaskType maskType)
            : this(text, caption, (KeyBoardMaskType?)maskType)
        {
        }

        private KeyBoard(string text, string caption, KeyBoardMaskType? maskType)
        {
            Text = caption;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1000, 520);
            Font = new Font("Arial", 18F);
            // For the time mask, non-empty text is padded with leading zeros to five characters,
            // so "9:30" becomes "09:30". With ExcludePromptAndLiterals, Text holds only the digits
            // while editing, so Type and Erase work on "0930" and the mask supplies the colon.
            textBox = maskType == KeyBoardMaskType.TimeEuropean
                ? new MaskedTextBox("00:00") { Text = string.IsNullOrEmpty(text) ? text : text.PadLeft(5, '0'), TextMaskFormat = MaskFormat.ExcludePromptAndLiterals }
                : (TextBoxBase)new TextBox { Text = text };
            textBox.SetBounds(10, 10, 980, 40);
            Controls.Add(textBox);

            int x = 10, y = 60;
            foreach (char key in Keys)
            {
                var button = new Button { Text = key == ' ' ? "Пробел" : key.ToString(), Tag = key };
                button.SetBounds(x, y, key == ' ' ? 150 : 70, 60);
                button.Click += (s, e) => Type((char)((Button)s).Tag);
                Controls.Add(button);
                x += button.Width + 5;
                // A row wraps once x passes 920. At 75 px per key, x after k keys is 10+75k, so 13
                // keys fit in a row (985 > 920).
                if (x > 920) { x = 10; y += 65; }
            }
            AddButton(Properties.Resources.Shift, 390, 450, (s, e) => _shift = !_shift);
            AddButton(Properties.Resources.Backspace, 465, 450, (s, e) => Erase(1));
            // The long Backspace erases as many characters as the text holds, which clears the
            // field.
            AddButton(Properties.Resources.BackspaceLong, 540, 450, (s, e) => Erase(textBox.Text.Length));

            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            ok.SetBounds(10, 450, 200, 60);
            var cancel = new Button { Text = "Отмена", DialogResult = DialogResult.Cancel };
            cancel.SetBounds(790, 450, 200, 60);
            Controls.AddRange(new Control[] { ok, cancel });
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>
        /// Время отдаётся как ЧЧ:ММ, пустое поле - пустой строкой
        /// </summary>
        public string GetText()
        {
            // Switching to IncludeLiterals returns the time with its colon. An empty field keeps
            // the excluding format and returns an empty string. The format change stays on the box
            // after this call.
            if (textBox is MaskedTextBox masked && masked.Text.Length > 0)
                masked.TextMaskFormat = MaskFormat.IncludeLiterals;
            return textBox.Text;
        }

        private void AddButton(Image image, int x, int y, EventHandler click)
        {
            var button = new Button { BackgroundImage = image, BackgroundImageLayout = ImageLayout.Zoom };
            button.SetBounds(x, y, 70, 60);
            button.Click += click;
            Controls.Add(button);
        }

        /// <summary>
        /// Клавиши пишут и стирают в конце текста (у поля времени - только цифры, маска ставит двоеточие)
        /// </summary>
        private void Type(char key)
        {
            // Shift only affects letters; ToUpper and ToLower leave digits and punctuation
            // unchanged.
            textBox.Text += (_shift ? char.ToUpper(key) : char.ToLower(key)).ToString();
        }

        private void Erase(int count)
        {
            // Math.Max keeps the Substring length non-negative, so erasing more characters than
            // exist just empties the field.
            textBox.Text = textBox.Text.Substring(0, Math.Max(0, textBox.Text.Length - count));
        }
    }
}
