/*
 * Snapshot of the pointer position and left-button state that also records whether the button
 * changed since the previous snapshot.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace XNA.Controls
{
    /// <summary>
    /// Хранит кордината x,y и состояние кнопки мыши
    /// </summary>
    public struct MyMouseState
    {
        public int X;
        public int Y;
        public ButtonState LeftButton;
        public bool LeftButtonStateWasChanged;

        public MyMouseState(int x, int y, ButtonState leftButton, ButtonState _lastButtonState)
        {
            X = x;
            Y = y;
            LeftButton = leftButton;
            // True when the previous state passed in differs from the new one, for example
            // Released followed by Pressed.
            LeftButtonStateWasChanged = _lastButtonState != leftButton;
        }
    }
}
