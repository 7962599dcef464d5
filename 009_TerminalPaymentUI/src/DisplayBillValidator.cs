using Microsoft.Xna.Framework.Graphics;
using Terminal.Entities;
using Terminal.Service.Settings;
using XNA.Controls;
using XNA.Themes;
using Terminal.Logic.LifeCycle;
using Terminal.Providers;
using Terminal.Engine;

namespace XNA.Controls
{
    // Вторая часть контрола XNA.Controls.Display (018/Display.cs)
    public partial class Display
    {

    }
}
