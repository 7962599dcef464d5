using System.Windows.Forms;
using Terminal.Entities;
using Terminal.Providers.Storage;
using Terminal.Service.Settings;

namespace Terminal.Config.UserControls
{
    /// <summary>
    /// Вкладка "Терминал": реквизиты точки, полученные при регистрации, и расписание автовыключения.
    /// </summary>
    public class Terem : UserControl
    {
        /// <summary>
        /// Реквизиты точки, показанные на вкладке; null - перечитать при следующем заполнении
        /// </summary>
        public static Point PointSettings { get; set; }

        public TabControl TabControlOther { get; set; }

        private readonly Label labelPoint;

        public Terem()
        {
            labelPoint = new Label { Dock = DockStyle.Fill, Font = new System.Drawing.Font("Arial", 16F) };
            var butShutdown = new Button { Text = "Расписание выключения", Dock = DockStyle.Bottom, Height = 60 };
            butShutdown.Click += (s, e) =>
            {
                if (PointSettings == null)
                    return;
                using (var dialog = new AutoShutdown())
                {
                    dialog.SetTime(PointSettings.ShutSchedule);
                    if (dialog.ShowDialog() == DialogResult.OK)
                        PointSettings.ShutSchedule = dialog.GetSchedule();
                }
            };
            Controls.AddRange(new Control[] { labelPoint, butShutdown });
        }

        public void FillSettings()
        {
            if (PointSettings == null)
                PointSettings = ApplicationConfig.Instance.Point;
            labelPoint.Text = PointSettings == null
                ? "Терминал не зарегистрирован"
                : $"Точка: {PointSettings.Id}\nЛогин: {PointSettings.Login}\nАдрес: {PointSettings.Address}\nМесто: {PointSettings.Place}\nВерсия: {PointSettings.Version}";
        }

        /// <summary>
        /// Реквизиты меняются только сервером; сохраняется расписание. После сброса реквизитов
        /// (PointSettings = null) точка не записывается заново
        /// </summary>
        public bool SaveSettings()
        {
            if (PointSettings != null)
                TotalStorage.Instance.SettingsData.Store(PointSettings);
            return true;
        }
    }
}
