using Microsoft.Xna.Framework.Graphics;
using Terminal.Entities;
using Terminal.Logic.Payments.ScenarioVariables;
using Terminal.Providers.Hardware.Invoker;
using Terminal.Service.Settings;
using XNA.Controls;
using XNA.Themes;
using Terminal.Logic.LifeCycle;
using Terminal.Providers;
using Terminal.Engine;

namespace Terminal.Payment.UI
{
    public sealed partial class Display
    {

    }
}
