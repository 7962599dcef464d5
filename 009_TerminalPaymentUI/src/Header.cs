using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Terminal.Engine;
using Terminal.Entities;
using Terminal.Logic.Payments;
using Terminal.Service.Settings;
using XNA.Controls;
using XNA.Themes;
using Terminal.Logic.LifeCycle;
using PangoExtention;

namespace Terminal.Payment.UI
{
    public sealed partial class Header
    {

    }
}
