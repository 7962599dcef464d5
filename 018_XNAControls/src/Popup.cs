/*
 * Shows a single notification box that slides in from the right edge, stays for ten seconds and
 * slides back out. Show puts the box at its start point and sets a negative step. ClickInControl
 * is called repeatedly and moves the box by that step until it stops at X 990, or passes X 1280
 * and hides. Close makes the step positive and is called either by a timer task or by a click.
 * Show, Close and the timer share one monitor on the instance.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Terminal.Service.Loging;
using XNA.Themes;
using static Terminal.Entities.Extentions;

namespace XNA.Controls {

    public class Popup:Control {
        private Rectangle[] _rectDestCanvas;
        private Label _label1;
        private Label _label2;
        private int _step;
        private List<Control> _controls;
        private Image _image;
        private SpriteFont _textFont;
        private int _showId;

        public static Popup Instance { get; }

        /// <summary>
        /// A failure to build the instance is logged and rethrown, so the type initializer fails
        /// instead of leaving Instance null.
        /// </summary>
        static Popup() {
            try {
                Instance = new Popup();
            }
            catch(Exception ex) {
                Logs.AppError.Error(ex.ToString());
                throw;
            }
        }

        private Popup() {
            Rect = new Rectangle(1280, 800, 281, 161);
            _textFont = Fonts.OpenSans11;
            // The background is drawn as seven atlas pieces, and Draw and Offset both walk exactly
            // these seven rectangles.
            _rectDestCanvas = ControlHelper.SpliteRect313Destination(Rect, 15);
            _controls = new List<Control>();
            _label1 = new Label(1355, 810, Color.Chocolate, Fonts.OpenSansBold12);
            _label1.SetText("~          НОВЕ\nПОВІДОМЛЕННЯ");
            _label2 = new Label(1290, 860, Color.DarkGray, _textFont);
            _label2.MaxWidth = 260;
            _image = new Image(1295, 815, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconError"));
            _image.Color = Color.Chocolate;
            _controls.Add(_label1);
            _controls.Add(_label2);
            _controls.Add(_image);
            Visibled = false;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Show(string text) {
            text = ControlHelper.TextBlockLeftAlign(text, 260, _label2.Font);
            Logs.Main.Info("POP-UP: " + text);
            SetPosition(1280, 800);
            _label2.SetText(text);
            // A negative step means sliding left. From X 1280 it takes 58 moves of 5 pixels to
            // reach the stop at 990.
            _step = -5;
            Visibled = true;
            var threadName = Thread.CurrentThread.Name;
            // Each Show gets a new id, so the timer of an earlier Show sees a mismatch and leaves
            // the newer message open.
            var showId = ++_showId;
            Task.Run(() => {
                try {
                    Thread.CurrentThread.SetName(threadName + "/t_73");
                    Thread.Sleep(10000);
                    // lock(this) takes the same monitor that MethodImplOptions.Synchronized uses
                    // on these instance methods, so the id check and Close cannot interleave with
                    // Show.
                    lock (this) {
                        if (showId == _showId)
                            Close();
                    }
                }
                catch (Exception ex) {
                    Logs.AppError.Debug(ex.ToString());
                }
            });
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Close() {
            // A positive step means the box is already sliding out, so a second Close changes
            // nothing.
            if(_step > 0)
                return;
            _step = 5;
            // The first move is made here on purpose. A box resting at X 990 would otherwise hit
            // the X <= 990 check in ClickInControl and have its step reset to 0.
            Offset(_step, 0);
        }

        public override void Draw() {
            Draw(GraphicInstance.SpriteBatch);
        }

        public override void Draw(SpriteBatch spriteBatch) {
            if(!Visibled)
                return;
            for (byte i = 0; i < 7; i++) {
                spriteBatch.Draw(LoaderTextureFont.Atlas, _rectDestCanvas[i], LoaderTextureFont.RoundedRect313Radius15[i], Theme.Instance.BgColorPanelLight);
            }
            _label1.Draw(spriteBatch);
            _label2.Draw(spriteBatch);
            _image.Draw(spriteBatch);
        }

        /// <summary>
        /// Works as the per-frame update as well as the click test, and returns true while the box
        /// is moving or when a click closes it.
        /// </summary>
        public override bool ClickInControl() {
            if(!Visibled)
                return false;
            if(Rect.X <= 990)
                _step = 0;
            else if(Rect.X > 1280) {
                _step = 0;
                Visibled = false;
            }
            if(_step != 0) {
                Offset(_step, 0);
                return true;
            }
            // A click closes the box only while it is at rest.
            if(InputManager.Instance.MouseState.LeftButton == ButtonState.Pressed && Rect.Contains(InputManager.Instance.GetMousePosition())) {
                Close();
                return true;
            }
            return false;
        }

        public override void SetPosition(int x, int y) {
            // Turns an absolute position into a delta, so the canvas pieces and child controls
            // move with Rect.
            Offset(x-Rect.X, y - Rect.Y);
        }

        public override void Offset(int x, int y) {
            Rect.Offset(x, y);
            for(byte i = 0; i < 7; i++) {
                _rectDestCanvas[i].Offset(x, y);
            }
            for(int i = 0; i < _controls.Count; i++) {
                _controls[i].Offset(x, y);
            }
        }
    }

}
