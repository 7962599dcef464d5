/*
 * A tab showing the detected modem port, or a "not found" text, above a grid of
 * NetworkSettings.Connections. The grid is bound directly to that collection, so edits change the
 * configuration object itself. Initialize must be called to fill both parts.
 */
using System.Windows.Forms;
using Terminal.Service.Settings;

namespace Terminal.Config.UserControls
{
    /// <summary>
    /// Вкладка "Подключения": dial-up соединения модема из NetworkSettings, правятся на месте.
    /// </summary>
    public class Connections : UserControl
    {
        /// <summary>
        /// Порт найденного модема
        /// </summary>
        public static string ModemPort { get; set; }

        private readonly Label labelModemPort;
        private readonly DataGridView gridConnections;

        public Connections()
        {
            labelModemPort = new Label { Dock = DockStyle.Top, Height = 40 };
            gridConnections = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false };
            // The grid is added first, so the top-docked label is laid out before it and the grid
            // fills the rest.
            Controls.AddRange(new Control[] { gridConnections, labelModemPort });
        }

        public void Initialize()
        {
            labelModemPort.Text = "Порт модема: " + (ModemPort ?? "не найден");
            gridConnections.DataSource = ApplicationConfig.Instance.NetworkSettings.Connections;
        }
    }
}
