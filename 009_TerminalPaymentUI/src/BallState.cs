/*
 * Three named states, input, motion and output, as a plain enum with no behavior.
 */
using Microsoft.Xna.Framework;
using XNA.Controls;
using Microsoft.Xna.Framework.Graphics;
using Terminal.Engine;

namespace Terminal.Payment.UI
{
    public enum BallState
    {
        input,
        motion,
        output
    }
}
