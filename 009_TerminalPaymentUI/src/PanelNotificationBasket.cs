using Microsoft.Xna.Framework;
using Terminal.Service.Settings;
using XNA.Controls;
using XNA.Themes;
using Terminal.Entities;
namespace Terminal.Payment.UI
{
    /// <summary>
    /// Background shade of a notification panel.
    /// </summary>
    public enum PanelBackground : byte
    {
        Dark,
        Light,
        // Другое написание (вызывающие): тёмная панель
        Default = Dark,
    }

    /// <summary>
    /// Icon shown on a notification panel.
    /// </summary>
    public enum PanelIcon : byte
    {
        Info,
        Exlamation,
        Percent,
        Bonus,
        Hrivna,
        // Другое написание (вызывающие): значок информации
        Default = Info,
    }
}
