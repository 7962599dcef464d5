/*
 * A fixed help dialog about the modem watchdog: a label fills the window above a Close button,
 * which returns DialogResult.OK and is also triggered by Enter as the accept button.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Terminal.Config
{
    /// <summary>
    /// Справка о вачдоге модема.
    /// </summary>
    public class AboutWatchdog : Form
    {
        public AboutWatchdog()
        {
            Text = "Вачдог модема";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(600, 260);
            Font = new Font("Arial", 14F);
            var label = new Label
            {
                Text = "Вачдог модема обесточивает модем на заданное время, если связь с сервером пропала. " +
                       "Последовательный вачдог получает команду через COM-порт, звуковой - сигнал через звуковую карту.",
                Dock = DockStyle.Fill
            };
            var close = new Button { Text = "Закрыть", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom, Height = 50 };
            // WinForms docks controls in reverse collection order, so the bottom-docked button is
            // laid out first and the label fills the space that remains.
            Controls.AddRange(new Control[] { label, close });
            AcceptButton = close;
        }
    }
}
