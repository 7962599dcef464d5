using System.Windows.Forms;
using Terminal.Entities;
using Terminal.Service.Settings;

namespace Terminal.Config.UserControls
{
    /// <summary>
    /// Вкладка "Терминал": реквизиты точки, полученные при регистрации.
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
            Controls.Add(labelPoint);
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
        /// Реквизиты меняются только сервером, сохранять нечего
        /// </summary>
        public bool SaveSettings()
        {
            return true;
        }
    }
}
