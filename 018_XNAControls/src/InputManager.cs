/*
 * Singleton that samples the mouse on each Update, divides the position by the window scale, and
 * pairs the current left button with the one from the previous call. Separately, it runs the
 * external evtest process and buffers its standard output, which StopEvtest returns.
 */
using System.Diagnostics;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace XNA.Controls
{
    /// <summary>
    /// Состояние мыши/тача за кадр в координатах экрана 1280x1024 (с учётом масштаба окна).
    /// </summary>
    public sealed class InputManager
    {
        public static InputManager Instance { get; } = new InputManager();

        private ButtonState _lastButtonState = ButtonState.Released;
        private Process _evtest;
        private readonly StringBuilder _evtestOutput = new StringBuilder();

        public MyMouseState MouseState { get; private set; }

        /// <summary>Тач не эмулирует мышь и читается через evtest.</summary>
        public bool IsNotStandardTouch { get; set; }

        private InputManager() { }

        public void Update(float[] resolutionScale)
        {
            var state = Mouse.GetState();
            // Missing, short or zero scale entries fall back to 1, so the division never hits
            // zero; e.g. scale {0.5, 0.5} turns a window point (320, 256) into (640, 512).
            float sx = resolutionScale != null && resolutionScale.Length > 0 && resolutionScale[0] != 0 ? resolutionScale[0] : 1;
            float sy = resolutionScale != null && resolutionScale.Length > 1 && resolutionScale[1] != 0 ? resolutionScale[1] : 1;
            MouseState = new MyMouseState((int)(state.X / sx), (int)(state.Y / sy), state.LeftButton, _lastButtonState);
            // This is saved after the state is built, so the next call sees this frame's button as
            // the previous one.
            _lastButtonState = state.LeftButton;
        }

        public Point GetMousePosition() => new Point(MouseState.X, MouseState.Y);

        public void StartEvtest()
        {
            // Any running evtest is killed and the buffer cleared first, so output from an earlier
            // run is not mixed in.
            StopEvtest();
            _evtestOutput.Clear();
            var info = new ProcessStartInfo("evtest") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            try
            {
                _evtest = Process.Start(info);
                // The handler runs on another thread, hence the lock that StopEvtest shares.
                _evtest.OutputDataReceived += (s, e) => { lock (_evtestOutput) _evtestOutput.AppendLine(e.Data); };
                _evtest.BeginOutputReadLine();
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // If the executable can't be started, the manager simply has no process and
                // StopEvtest returns an empty buffer.
                _evtest = null;
            }
        }

        public string StopEvtest()
        {
            if (_evtest != null && !_evtest.HasExited) _evtest.Kill();
            _evtest = null;
            lock (_evtestOutput) return _evtestOutput.ToString();
        }

        public void Exit() => StopEvtest();
    }
}
