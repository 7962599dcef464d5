/*
 * A numeric up/down control: a read-only text box, then down and up buttons that share the
 * remaining width. Every change goes through Value, which clamps to Minimum..Maximum and refreshes
 * the text; the buttons step by Increment.
 */
using System;
using System.Windows.Forms;

namespace Terminal.Config.UserControls
{
    /// <summary>
    /// Числовой счётчик для сенсорного экрана: поле значения и кнопки вверх/вниз.
    /// </summary>
    public class Spin : UserControl
    {
        private readonly TextBox textValue;
        private readonly Button buttonUp;
        private readonly Button buttonDown;
        private int _value;

        public int Minimum { get; set; }
        public int Maximum { get; set; } = 100;
        public int Increment { get; set; } = 1;

        public int Value
        {
            get { return _value; }
            set
            {
                // Clamping happens only on set, so a later change to Minimum or Maximum does not
                // re-clamp the current value. With Maximum 100, Value 98 and Increment 5, Up gives
                // 100. If Minimum exceeds Maximum, the result is Minimum.
                _value = Math.Max(Minimum, Math.Min(Maximum, value));
                textValue.Text = _value.ToString();
            }
        }

        /// <summary>
        /// Ширина поля значения, остальное место делят кнопки
        /// </summary>
        public int WidthTextField
        {
            get { return textValue.Width; }
            set { textValue.Width = value; PlaceButtons(); }
        }

        public Spin()
        {
            textValue = new TextBox { ReadOnly = true, TextAlign = HorizontalAlignment.Center, Location = new System.Drawing.Point(0, 0) };
            buttonUp = new Button { BackgroundImage = Properties.Resources.spinUp, BackgroundImageLayout = ImageLayout.Zoom };
            buttonDown = new Button { BackgroundImage = Properties.Resources.spinDown, BackgroundImageLayout = ImageLayout.Zoom };
            buttonUp.Click += (s, e) => Value += Increment;
            buttonDown.Click += (s, e) => Value -= Increment;
            Controls.AddRange(new Control[] { textValue, buttonUp, buttonDown });
            // This runs after the buttons exist and writes the clamped value, "0" with the default
            // limits, into the text box.
            Value = 0;
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // The buttons are placed again on every layout pass, so they follow any resize.
            PlaceButtons();
        }

        private void PlaceButtons()
        {
            textValue.Height = Height;
            // Each button gets half the width left over by the field. With Width 200 and a 100 px
            // field, both buttons are 50 px wide, Down at x 100 and Up at x 150. Math.Max keeps
            // the width non-negative when the field is wider than the control.
            int width = Math.Max(0, (Width - textValue.Width) / 2);
            buttonDown.SetBounds(textValue.Width, 0, width, Height);
            buttonUp.SetBounds(textValue.Width + width, 0, width, Height);
        }
    }
}
