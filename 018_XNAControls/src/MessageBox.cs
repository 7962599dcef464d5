/*
 * Shows modal-looking message boxes on a fixed 750×480 canvas and tracks every open box in one
 * static dictionary keyed by an increasing integer. The static Show/ShowModal overloads build a
 * box, log it, add it under a new key, then either wait on a background task (Show) or block the
 * caller (ShowModal) until a button sets the box's wait handle or the timeout passes. After
 * waiting, the entry is removed following a 300 ms pause. Draw and ClickInControl serve only the
 * entry with the largest key, so the newest box is drawn and takes input. ShowTimeExpiring builds
 * a countdown variant whose arc and number are recomputed every frame from the graphics clock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Terminal.Service.Loging;
using XNA.Themes;
using static Terminal.Entities.Extentions;

namespace XNA.Controls
{
    public class MessageBox
    {
        #region static

        /// <summary>
        /// Canvas size in pixels; the button and label layout below is computed relative to this
        /// box rather than the screen.
        /// </summary>
        private const int WIDTH = 750;
        private const int HEIGHT = 480;

        private static readonly SpriteFont _titleFont;
        private static readonly SpriteFont _bodyFont;
        /// <summary>
        /// Source and destination rectangles for the canvas, split into pieces; DrawPrivate draws
        /// indexes 0 to 6 of both arrays with matching indexes.
        /// </summary>
        private static readonly Rectangle[] _rectSourceCanvas;
        private static readonly Rectangle[] _rectDestCanvas;
        private static readonly Rectangle _rectSourceWarning;
        private static readonly Rectangle _rectSourceWarningWaterMark;
        private static readonly Rectangle _rectDestWarningWaterMark;
        private static readonly Vector2 _destIconWarning;
        /// <summary>
        /// Open boxes by key; only the largest key is drawn and clicked, so insertion order decides
        /// which box is on top.
        /// </summary>
        private static readonly ConcurrentDictionary<int, MessageBox> _messageBoxes;
        /// <summary>
        /// Base time for keys: each key is the number of milliseconds elapsed since this type was
        /// initialised.
        /// </summary>
        private static readonly DateTime _subtract = DateTime.Now;
        /// <summary>
        /// Graphics-clock value at the most recent ShowTimeExpiring call; shared by all boxes, so
        /// the countdown drawing always measures from the latest one.
        /// </summary>
        private static uint _startTimeSubtract;
        /// <summary>
        /// Guards _lastKey and serialises drawing, clicking and removal against each other.
        /// </summary>
        private static readonly object _lockingObject = new object();

        static MessageBox()
        {
            _titleFont = Fonts.OpenSansBold30;
            _bodyFont = Fonts.OpenSans22;
            _rectSourceCanvas = LoaderTextureFont.RoundedRect313Radius5;
            _rectSourceWarning = LoaderTextureFont.GetRectangle("IconInfoRounded");
            _rectSourceWarningWaterMark = new Rectangle(71, 870, 35, 70);
            _rectDestCanvas = ControlHelper.SpliteRect313Destination(new Rectangle(265, 272, WIDTH, HEIGHT), 6);
            // The watermark is 144×288 px and sits flush with the canvas's right edge, 60 px below
            // its top; the 35×70 source is stretched about four times to fill it.
            _rectDestWarningWaterMark = new Rectangle(_rectDestCanvas[0].X + WIDTH - 144, _rectDestCanvas[0].Y + 60, 144, 288);
            _destIconWarning = new Vector2(_rectDestCanvas[0].X + 40, _rectDestCanvas[0].Y + 40);
            _messageBoxes = new ConcurrentDictionary<int, MessageBox>();
        }

        // Без обработчика ответа: только сообщение (и закрытие по таймауту)
        public static void Show(string title, string text, MessageBoxButtons buttons = MessageBoxButtons.OK, int timeout = 0, params object[] arguments) => Show(title, text, buttons, null, timeout, arguments.Length == 0 ? null : arguments);

        /// <summary>
        /// Passes no callback, so the only outcome is the bool: true if a button was pressed or
        /// CloseAll ran, false on timeout.
        /// </summary>
        public static bool ShowModal(string title, string text, MessageBoxButtons buttons = MessageBoxButtons.OK, int timeout = 0) => ShowModal(title, text, buttons, null, timeout);

        /// <summary>
        /// Synchronized on a static method locks on the type for the whole call, so concurrent Show
        /// calls run one at a time; the call itself returns quickly because waiting happens in a
        /// task.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void Show(string title, string text, MessageBoxButtons buttons, Action<byte> callback, int timeWaiting = 0)
        {
            var mb = new MessageBox(title, text, buttons, callback);
            // The key is the number of milliseconds since the type was first used, cast to int,
            // raised past the last key handed out so two calls in the same millisecond differ.
            int key = NewKey();

            // TryAdd fails only on a duplicate key; the box is then dropped silently, with no log
            // line and no callback.
            if (_messageBoxes.TryAdd(key, mb))
            {
                WriteLog(title, text, timeWaiting);
                mb.Show(timeWaiting, key);
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void Show(string title, string text, MessageBoxButtons buttons, Action<byte> callback, int timeWaiting = 0, params object[] parameters)
        {
            var mb = new MessageBox(title, text, buttons, callback, parameters);
            int key = NewKey();

            if (_messageBoxes.TryAdd(key, mb))
            {
                // The log line shows the formatted text; string.Format throws if the text has more
                // placeholders than there are parameters.
                WriteLog(title, parameters == null ? text : string.Format(text, parameters), timeWaiting);
                mb.Show(timeWaiting, key);
            }
        }

        /// <summary>
        /// Custom button captions: one caption gives one centred button, two or more give two, and
        /// only the first two are used.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void Show(string title, string text, string[] buttonsText, Action<byte> callback, int timeWaiting = 0)
        {
            var mb = new MessageBox(title, text, buttonsText, callback);
            int key = NewKey();

            if (_messageBoxes.TryAdd(key, mb))
            {
                WriteLog(title, text, timeWaiting);
                mb.Show(timeWaiting, key);
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void Show(string title, string text, string[] buttonsText, Action<byte> callback, int timeWaiting = 0, params object[] parameters)
        {
            var mb = new MessageBox(title, text, buttonsText, callback, parameters);
            int key = NewKey();

            if (_messageBoxes.TryAdd(key, mb))
            {
                WriteLog(title, parameters == null ? text : string.Format(text, parameters), timeWaiting);
                mb.Show(timeWaiting, key);
            }
        }

        /// <summary>
        /// Blocks the calling thread until a button handler or CloseAll sets the handle, or until
        /// timeWaiting milliseconds pass (0 means no limit). Returns true if the handle was set,
        /// and false on timeout or when the key could not be added.
        /// </summary>
        public static bool ShowModal(string title, string text, MessageBoxButtons buttons, Action<byte> callback, int timeWaiting = 0)
        {
            var mb = new MessageBox(title, text, buttons, callback);
            int key = NewKey();

            if (_messageBoxes.TryAdd(key, mb))
            {
                WriteLog(title, text, timeWaiting);
                // The result is returned only after the extra 300 ms removal pause inside
                // ShowModalPrivate.
                return mb.ShowModalPrivate(timeWaiting, key);
            }

            return false;
        }

        public static bool ShowModal(string title, string text, MessageBoxButtons buttons, Action<byte> callback, int timeWaiting = 0, params object[] parameters)
        {
            var mb = new MessageBox(title, text, buttons, callback, parameters);
            int key = NewKey();

            if (_messageBoxes.TryAdd(key, mb))
            {
                WriteLog(title, parameters == null ? text : string.Format(text, parameters), timeWaiting);
                return mb.ShowModalPrivate(timeWaiting, key);
            }

            return false;
        }

        /// <summary>
        /// Blocks exactly like the bool overloads but discards whether a button was pressed; use
        /// the callback to learn which one.
        /// </summary>
        public static void ShowModal(string title, string text, string[] buttonsText, Action<byte> callback, int timeWaiting = 0, params object[] parameters)
        {
            var mb = new MessageBox(title, text, buttonsText, callback, parameters);
            int key = NewKey();

            if (_messageBoxes.TryAdd(key, mb))
            {
                WriteLog(title, parameters == null ? text : string.Format(text, parameters), timeWaiting);
                mb.ShowModalPrivate(timeWaiting, key);
            }
        }

        public static void ShowModal(string title, string text, string[] buttonsText, Action<byte> callback, int timeWaiting = 0)
        {
            var mb = new MessageBox(title, text, buttonsText, callback);
            int key = NewKey();

            if (_messageBoxes.TryAdd(key, mb))
            {
                WriteLog(title, text, timeWaiting);
                mb.ShowModalPrivate(timeWaiting, key);
            }
        }

        /// <summary>
        /// Shows a countdown box with two buttons (signals 0 and 1) that closes itself after timer
        /// milliseconds; residueExists adds secondary captions to both buttons.
        /// </summary>
        public static void ShowTimeExpiring(int timer, Action<byte> callback, bool residueExists)
        {
            // Timers under one second are raised to 1000 ms so the countdown never starts at zero
            // and never divides by zero in DrawPrivate.
            if (timer < 1000)
                timer = 1000;

            // The countdown is in whole seconds, truncated: for timer = 2500 the label starts at
            // "2" while the box waits the full 2500 ms.
            var mb = new MessageBox(callback, (timer / 1000).ToString(), residueExists);
            mb._timeCountDown = timer / 1000;
            // Adds 1,000,000 to the elapsed milliseconds and skips NewKey. The countdown box
            // therefore outranks regular boxes created within about 16.7 minutes after it, and
            // stays on top even when a normal box is opened later.
            int key = (int)DateTime.Now.Subtract(_subtract).TotalMilliseconds + 1000000;
            // Records the frame-clock start that DrawPrivate subtracts to get elapsed time; it
            // must be set before the box can be drawn.
            _startTimeSubtract = GraphicInstance.TotalMilliseconds;

            if (_messageBoxes.TryAdd(key, mb))
            {
                WriteLog("Ви ще тут?", "", timer);
                mb.Show(timer, key);
            }
        }

        /// <summary>
        /// Last key handed out by NewKey; keys from ShowTimeExpiring do not update it.
        /// </summary>
        private static int _lastKey;

        /// <summary>
        /// Returns strictly increasing keys under the lock. For example, if _lastKey is 5000 and
        /// two calls arrive at elapsed 5000 ms, the first gets 5001 and the second 5002.
        /// </summary>
        private static int NewKey()
        {
            lock (_lockingObject)
            {
                int key = (int)DateTime.Now.Subtract(_subtract).TotalMilliseconds;

                if (key <= _lastKey)
                    key = _lastKey + 1;

                _lastKey = key;
                return key;
            }
        }

        /// <summary>
        /// True while any box is registered, including one in its 300 ms removal pause after a
        /// button press.
        /// </summary>
        public static bool ExistsAny()
        {
            return !_messageBoxes.IsEmpty;
        }

        public static void Draw()
        {
            Draw(GraphicInstance.SpriteBatch);
        }

        /// <summary>
        /// Draws only the topmost box (largest key); the lock keeps a box from being removed
        /// between the Max lookup and TryGetValue.
        /// </summary>
        public static void Draw(SpriteBatch spriteBatch)
        {
            lock (_lockingObject)
                if (!_messageBoxes.IsEmpty)
                    if (_messageBoxes.TryGetValue(_messageBoxes.Max(x => x.Key), out MessageBox mb))
                        mb?.DrawPrivate(spriteBatch);
        }

        /// <summary>
        /// Returns true whenever a box is open, even if no button was hit, so callers can treat the
        /// box as swallowing every click while it is shown.
        /// </summary>
        public static bool ClickInControl()
        {
            lock (_lockingObject)
                if (!_messageBoxes.IsEmpty)
                    if (_messageBoxes.TryGetValue(_messageBoxes.Max(x => x.Key), out MessageBox mb))
                        if (mb != null)
                        {
                            mb.Click();
                            return true;
                        }

            return false;
        }

        /// <summary>
        /// Sets every box's wait handle and removes every box: callbacks do not run, waiting
        /// callers and tasks resume, and the tasks later try to remove keys that are already gone.
        /// </summary>
        public static void CloseAll()
        {
            foreach (var mb in _messageBoxes.Values)
                mb._ewh.Set();

            _messageBoxes.Clear();
        }

        #endregion static

        /// <summary>
        /// AutoResetEvent set by a button click or CloseAll; a set that happens before the wait
        /// starts stays pending until WaitOne consumes it.
        /// </summary>
        private readonly EventWaitHandle _ewh;
        /// <summary>
        /// Buttons in signal order: index i is passed to the callback as byte i.
        /// </summary>
        private readonly ButtonZoomable[] _buttons;
        /// <summary>
        /// Index 0 is the title (or the countdown number), index 1 is the body text.
        /// </summary>
        private readonly Label[] _labels;

        /// <summary>
        /// Set on the first button press; Click then ignores further taps during the removal pause,
        /// so the callback runs once.
        /// </summary>
        private bool _toDelete;
        /// <summary>
        /// Selects the countdown drawing path in DrawPrivate instead of the warning icon and
        /// watermark.
        /// </summary>
        private readonly bool _forTimeExpiring;
        /// <summary>
        /// Countdown length in whole seconds, set by ShowTimeExpiring and used for the arc and the
        /// number.
        /// </summary>
        private int _timeCountDown;

        /// <summary>
        /// Lays out one OK button or two buttons (OK/cancel or yes/no) relative to the canvas,
        /// wires each to the callback and the wait handle, and builds a title label and a wrapped
        /// body label. It also derives a unit tag from the caller's source file in the current
        /// stack trace.
        /// </summary>
        private MessageBox(string title, string text, MessageBoxButtons buttons, Action<byte> callback, object[] parameters = null)
        {
            string unit;
            int index = 0;
            // The unit tag is "MB_" plus the file name that follows the marker and ends at ".cs".
            // For example, "ScreensUI/Pay/CashScreen.cs" gives "MB_CashScreen" when the directory
            // separator is '/'.
            string stackTrace = Environment.StackTrace;

            if (stackTrace.Contains("ScreensUI/"))
                index = Environment.StackTrace.IndexOf("ScreensUI/", StringComparison.OrdinalIgnoreCase);
            else if (stackTrace.Contains("ScreensAPI/"))
                index = Environment.StackTrace.IndexOf("ScreensAPI/", StringComparison.OrdinalIgnoreCase);
            else if (stackTrace.Contains("Terminal.Payment.UI."))
            {
                index = Environment.StackTrace.IndexOf("Terminal.Payment.UI", StringComparison.OrdinalIgnoreCase);
                stackTrace = Environment.StackTrace.Substring(index);
                index = stackTrace.IndexOf(".cs", StringComparison.OrdinalIgnoreCase);

                if (index > 0)
                    unit = "MB_" + stackTrace.Substring(0, index).Split(Path.DirectorySeparatorChar).Last();
                else
                {
                    unit = "MB_Unknown";
                    Logs.AppError.Debug("Кнопка MessageBox " + stackTrace);
                }
            }

            if (index > 0)
            {
                stackTrace = Environment.StackTrace.Substring(index);
                index = stackTrace.IndexOf(".cs", StringComparison.OrdinalIgnoreCase);

                if (index > 0)
                    unit = "MB_" + stackTrace.Substring(0, index).Split(Path.DirectorySeparatorChar).Last();
                else
                {
                    unit = "MB_Unknown";
                    Logs.AppError.Debug("Кнопка MessageBox " + stackTrace);
                }
            }
            else
            {
                // No marker was found in the stack trace, so the buttons get the fallback unit and
                // the full trace is logged at debug level.
                unit = "MB_Unknown";
                Logs.AppError.Debug("Кнопка MessageBox " + Environment.StackTrace);
            }

            const int butWidth = 340; //Ширина кнопки
            // Buttons are 340×85. The horizontal gap is (750 − 2×340)/3 = 23 px by integer
            // division, and the same 23 is reused as the bottom margin.
            const int butHeight = butWidth / 4;         //Высота кнопки

            switch (buttons)
            {
                case MessageBoxButtons.Ok:
                {
                    _buttons = new ButtonZoomable[1];
                    // Single button: x = (750 − 340)/2 = 205, y = 480 − 85 − 23 = 372, both
                    // relative to the canvas until Offset runs.
                    _buttons[0] = new ButtonZoomable((WIDTH - butWidth) / 2, HEIGHT - butHeight - ((WIDTH - (butWidth * 2)) / 3),
                                                                 butWidth, butHeight, ButtonZoomableRadius.RoundedRect15);
                    _buttons[0].SetText("OK");
                    break;
                }
                case MessageBoxButtons.OkCancel:
                case MessageBoxButtons.YesNo:
                {
                    _buttons = new ButtonZoomable[2];
                    // Left button at x = 23 and right button at x = 750 − 340 − 23 = 387, both at
                    // y = 372 relative to the canvas.
                    _buttons[0] = new ButtonZoomable((WIDTH - (butWidth * 2)) / 3, HEIGHT - butHeight - ((WIDTH - (butWidth * 2)) / 3),
                                                                 butWidth, butHeight, ButtonZoomableRadius.RoundedRect15);
                    _buttons[1] = new ButtonZoomable(WIDTH - butWidth - ((WIDTH - (butWidth * 2)) / 3),
                                                                 HEIGHT - butHeight - ((WIDTH - (butWidth * 2)) / 3), butWidth, butHeight, ButtonZoomableRadius.RoundedRect15);

                    if (buttons == MessageBoxButtons.OkCancel)
                    {
                        _buttons[0].SetText("~OK");
                        _buttons[1].SetText("~СКАСУВАТИ");
                    }
                    else
                    {
                        _buttons[0].SetText("~ТАК");
                        _buttons[1].SetText("~НІ");
                    }

                    break;
                }
            }

            // Each button is shifted by the canvas origin here, so every position set above is
            // canvas-relative.
            for (byte i = 0; i < _buttons.Length; i++)
            {
                _buttons[i].Font = Fonts.OpenSansBold26;
                _buttons[i].UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.MessageBox);
                _buttons[i].UsualTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.MessageBox);
                _buttons[i].Offset(_rectDestCanvas[0].X, _rectDestCanvas[0].Y);
                _buttons[i].WithShadow = true;
                _buttons[i].Name = _buttons[i].GetText();
                _buttons[i].Unit = unit;
                // Copies the loop index so each handler passes its own button's index rather than
                // the loop variable's final value.
                byte signal = i;
                // A press marks the box for deletion, runs the callback with the button index, and
                // then releases the waiter, which removes the entry. The callback runs before the
                // waiter resumes.
                _buttons[i].OnClickAsync += _button =>
                {
                    _toDelete = true;
                    callback?.Invoke(signal);
                    _ewh.Set();
                };
            }

            _labels = new Label[2];
            _labels[0] = new Label(0, 0, Theme.Instance.GetLabelColor(LabelPurpose.MessageBoxTitle), _titleFont);
            // The formatter runs on every SetText. It centres the title horizontally within the
            // 750 px canvas and vertically against the warning icon's height, starting at the
            // icon's Y.
            _labels[0].SetSpecialFormatter(arg =>
            {
                var result = ControlHelper.TextCentering(arg, _titleFont, out Vector2 size);
                _labels[0].SetPosition(((int)(750f - size.X) / 2) + _rectDestCanvas[0].X, (int)_destIconWarning.Y + ((int)(_rectSourceWarning.Height - size.Y) / 2));
                return result;
            });
            _labels[0].SetText(title);

            _labels[1] = new Label(0, 0, Theme.Instance.GetLabelColor(LabelPurpose.MessageBoxBody), _bodyFont);
            _labels[1].Align = Align.Center;
            // Wraps the body to 700 px and centres it. The Y formula (336 − h)/2 + h/2 always
            // equals 168, so the body's top sits 168 px below the canvas top whatever its height;
            // for h = 100 it is 118 + 50 = 168.
            _labels[1].SetSpecialFormatter(args =>
            {
                string newText = args.Replace("\r", "");
                newText = ControlHelper.TextBlockLeftAlign(args, 700, _labels[1].Font);
                newText = ControlHelper.TextCentering(newText, _labels[1].Font, out Vector2 size);
                _labels[1].SetPosition((int)((750.0f - size.X) / 2.0f) + _rectDestCanvas[0].X, (int)((336.0f - size.Y) / 2.0f + (size.Y / 2.0f)) + _rectDestCanvas[0].Y);
                return newText;
            });

            // The parameters are passed to the label as well, so the body is formatted the same
            // way the log line is.
            _labels[1].SetText(text, parameters);
            // The handle is created last, but the click handlers above only read it when a button
            // is pressed, by which time it exists.
            _ewh = new AutoResetEvent(false);
        }
        /// <summary>
        /// Starts from the two-button layout and then trims it to one button if only one caption is
        /// given. It also switches the fonts to OpenSansBold20 when a caption is too wide or spans
        /// several lines.
        /// </summary>
        private MessageBox(string title, string text, string[] buttonText, Action<byte> callback, object[] parameters = null)
            : this(title, text, MessageBoxButtons.OkCancel, callback, parameters)
        {
            // Width taken before trimming; both buttons are 340 px wide, so this value serves
            // either layout.
            int buttonWidth = _buttons[0].Rect.Width;

            if (buttonText.Length == 1)
            {
                var button = _buttons[0];
                int buttonY = button.Rect.Y;
                // 1280 is used here as the full width, not the canvas width. Rect.Y already
                // includes the canvas offset, so the button is re-centred to x = (1280 − 340)/2 =
                // 470 in absolute coordinates.
                button.SetPosition((1280 - buttonWidth) / 2, buttonY);
                _buttons = new ButtonZoomable[1];
                _buttons[0] = button;
                _buttons[0].Name = buttonText[0].Replace('\n', ' ');
            }
            else
            {
                _buttons[1].SetText(buttonText[1]);
                _buttons[1].Name = buttonText[1].Replace('\n', ' ');
            }

            _buttons[0].SetText(buttonText[0]);
            _buttons[0].Name = buttonText[0].Replace('\n', ' ');
            var valueList = ControlUtils.GetAllValuesByKey(buttonText[0]);
            var textSize = (int)ControlHelper.TextCentering(valueList, _buttons[0].Font).X;
            var textSize2 = 0;

            if (_buttons.Length > 1)
            {
                valueList = ControlUtils.GetAllValuesByKey(buttonText[1]);
                textSize2 = (int)ControlHelper.TextCentering(valueList, _buttons[0].Font).X;
            }

            if (textSize2 > textSize)
                textSize = textSize2;

            // A caption wider than 90% of the button (306 px) makes both buttons use the smaller
            // font, which keeps their text sizes equal.
            if (textSize > buttonWidth * 0.9)
            {
                _buttons[0].Font = Fonts.OpenSansBold20;

                if (_buttons.Length > 1)
                    _buttons[1].Font = Fonts.OpenSansBold20;
            }
            else
            {
                // Otherwise only a caption that contains a line break gets the smaller font,
                // button by button.
                if (buttonText[0].Split('\n').Length > 1)
                    _buttons[0].Font = Fonts.OpenSansBold20;

                if (buttonText.Length > 1 && buttonText[1].Split('\n').Length > 1)
                    _buttons[1].Font = Fonts.OpenSansBold20;
            }
        }
        /// <summary>
        /// Builds the countdown variant: two fixed buttons, a large number that straddles the
        /// canvas's top edge, and a fixed body question. The unit tag is a constant, not taken from
        /// the stack.
        /// </summary>
        private MessageBox(Action<byte> callback, string timeFrom, bool residueExists)
        {
            {
                const string unit = "MB_TimeExpires";
                const int butWidth = 340; //Ширина кнопки
                const int butHeight = butWidth / 4;         //Высота кнопки   
                _buttons = new ButtonZoomable[2];
                _buttons[0] = new ButtonZoomable((WIDTH - (butWidth * 2)) / 3, HEIGHT - butHeight - ((WIDTH - (butWidth * 2)) / 3),
                       butWidth, butHeight, ButtonZoomableRadius.RoundedRect15);
                _buttons[1] = new ButtonZoomable(WIDTH - butWidth - ((WIDTH - (butWidth * 2)) / 3),
                    HEIGHT - butHeight - ((WIDTH - (butWidth * 2)) / 3), butWidth, butHeight, ButtonZoomableRadius.RoundedRect15);
                _buttons[0].SetText("~Так");
                _buttons[0].Font = Fonts.OpenSansBold26;
                _buttons[1].SetText("~Завершити роботу");
                _buttons[1].Font = Fonts.OpenSansBold22;

                // Secondary captions are added only when residueExists; the button indexes passed
                // to the callback stay 0 and 1 either way.
                if (residueExists)
                {
                    _buttons[0].SetSecondaryText("~Вибір сервісу для решти");
                    _buttons[1].SetSecondaryText("~Перейти до друку квитанції");
                }

                for (byte i = 0; i < _buttons.Length; i++)
                {
                    _buttons[i].UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.MessageBox);
                    _buttons[i].UsualTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.MessageBox);
                    _buttons[i].Offset(_rectDestCanvas[0].X, _rectDestCanvas[0].Y);
                    _buttons[i].WithShadow = true;
                    _buttons[i].Unit = unit;
                    _buttons[i].Name = _buttons[i].GetText();
                    byte signal = i;
                    _buttons[i].OnClickAsync += delegate
                    {
                        _toDelete = true;
                        callback?.Invoke(signal);
                        _ewh.Set();
                    };
                }

                var textFont = Fonts.OpenSansSemiBold39;
                var titleFont = Fonts.OpenSansBold47;
                _labels = new Label[2];
                // The title's Y is the canvas top minus half the height of "A", so the countdown
                // number straddles the canvas's top edge.
                _labels[0] = new Label(0, (int)(_rectDestCanvas[0].Y - (titleFont.MeasureString("A").Y / 2)), Theme.Instance.GetLabelColor(LabelPurpose.MessageBoxTitle), titleFont);
                _labels[0].SetText(timeFrom);
                // Re-centres horizontally using the measured width; DrawPrivate repeats this each
                // frame because the digit count changes.
                _labels[0].SetPosition(((WIDTH - _labels[0].Rect.Width) / 2) + _rectDestCanvas[0].X, _labels[0].Rect.Y);
                _labels[1] = new Label(0, 0, Theme.Instance.GetLabelColor(LabelPurpose.MessageBoxBody), textFont);
                _labels[1].SetSpecialFormatter(arg =>
                {
                    string result = ControlHelper.TextCentering(arg, textFont, out Vector2 size);
                    // As with the normal body, the size terms cancel, so the top is fixed at 192
                    // px below the canvas top.
                    _labels[1].SetPosition((int)((750.0f - size.X) / 2.0f) + _rectDestCanvas[0].X, (int)((384.0f - size.Y) / 2.0f + (size.Y / 2.0f)) + _rectDestCanvas[0].Y);
                    return result;
                });
            }
            _labels[1].SetText("~Ви ще тут?");
            _forTimeExpiring = true;
            _ewh = new AutoResetEvent(false);
        }

        /// <summary>
        /// Returns immediately. A pool task waits on the handle, with timeout in milliseconds or
        /// without limit when timeout ≤ 0, and then removes the entry; on timeout no callback runs.
        /// </summary>
        private void Show(int timeout, int key)
        {
            // The caller's thread name is read before Task.Run because inside the task it would be
            // the pool thread's name.
            string threadName = Thread.CurrentThread.Name;
            Task.Run(() =>
            {
                try
                {
                    Thread.CurrentThread.SetName(threadName + "/t_69");

                    if (timeout > 0)
                        _ewh.WaitOne(timeout);
                    else
                        _ewh.WaitOne();

                    // Reached both after a press and after a timeout, so the entry is always
                    // removed once the wait ends.
                    RemoveFromDictionary(key);
                }
                catch (Exception ex)
                {
                    Logs.AppError.Warning(ex.ToString());
                }
            });
        }

        /// <summary>
        /// Runs on the caller's thread. WaitOne returns true when the handle was set and false when
        /// the timeout elapsed first.
        /// </summary>
        private bool ShowModalPrivate(int timeout, int key)
        {
            bool result;

            if (timeout > 0)
                result = _ewh.WaitOne(timeout);
            else
                result = _ewh.WaitOne();

            RemoveFromDictionary(key);
            return result;
        }

        private static void RemoveFromDictionary(int key)
        {
            // During this pause the box stays registered, so it keeps being drawn as topmost;
            // _toDelete blocks repeated presses meanwhile. For ShowModal the caller also waits
            // these 300 ms.
            Thread.Sleep(300);

            lock (_lockingObject)
                _messageBoxes.TryRemove(key, out _);
        }

        /// <summary>
        /// Draws the disabled background first, then the seven canvas pieces in the theme colour.
        /// After that it draws either the countdown arc and icons or the warning icon and
        /// watermark, and finally both labels and the buttons.
        /// </summary>
        private void DrawPrivate(SpriteBatch spriteBatch)
        {
            ControlUtils.DrawDisabledBG();

            spriteBatch.Draw(LoaderTextureFont.Atlas, _rectDestCanvas[0], _rectSourceCanvas[0], Theme.Instance.BgColorMessageBox);
            spriteBatch.Draw(LoaderTextureFont.Atlas, _rectDestCanvas[1], _rectSourceCanvas[1], Theme.Instance.BgColorMessageBox);
            spriteBatch.Draw(LoaderTextureFont.Atlas, _rectDestCanvas[2], _rectSourceCanvas[2], Theme.Instance.BgColorMessageBox);
            spriteBatch.Draw(LoaderTextureFont.Atlas, _rectDestCanvas[3], _rectSourceCanvas[3], Theme.Instance.BgColorMessageBox);
            spriteBatch.Draw(LoaderTextureFont.Atlas, _rectDestCanvas[4], _rectSourceCanvas[4], Theme.Instance.BgColorMessageBox);
            spriteBatch.Draw(LoaderTextureFont.Atlas, _rectDestCanvas[5], _rectSourceCanvas[5], Theme.Instance.BgColorMessageBox);
            spriteBatch.Draw(LoaderTextureFont.Atlas, _rectDestCanvas[6], _rectSourceCanvas[6], Theme.Instance.BgColorMessageBox);

            if (_forTimeExpiring)
            {
                // Fraction of time remaining times 4.35. For a 10 s countdown at 2500 ms elapsed:
                // (10000 − 2500)/10000 × 4.35 = 3.2625, falling to 0 at the end and below 0 once
                // the time has passed.
                var timeLess = ((_timeCountDown * 1000) - (int)(GraphicInstance.TotalMilliseconds - _startTimeSubtract)) / (_timeCountDown * 1000.0f) * 4.35f;
                // The start angle is 6.86 − timeLess and the sweep is timeLess, so their sum stays
                // 6.86: the arc shrinks from its start while its far end stays fixed.
                Primitives2D.DrawArc(spriteBatch, new Vector2(105 + 168 + _rectDestCanvas[0].X + 102, _rectDestCanvas[0].Y), 120f, 720, (2 * 3.43f) - timeLess, timeLess, Color.Orange, 20);

                spriteBatch.Draw(
                    LoaderTextureFont.Atlas, new Vector2(105 + 168 + _rectDestCanvas[0].X, _rectDestCanvas[0].Y - 102), LoaderTextureFont.GetRectangle("Round204"),
                    Color.White);

                spriteBatch.Draw(
                    LoaderTextureFont.Atlas, new Vector2(_rectDestCanvas[0].X + 250 + 5, _rectDestCanvas[0].Y + 50), LoaderTextureFont.GetRectangle("Binoculars"),
                    Color.White);

                // Whole seconds left, by integer division: 10 − 2500/1000 = 8.
                _labels[0].SetText((_timeCountDown - ((int)(GraphicInstance.TotalMilliseconds - _startTimeSubtract) / 1000)).ToString());
                _labels[0].SetPosition((WIDTH - _labels[0].Rect.Width) / 2 + _rectDestCanvas[0].X, _labels[0].Rect.Y);
            }
            else
            {
                // Vertically flipped watermark in a faint, mostly transparent brown.
                spriteBatch.Draw(LoaderTextureFont.Atlas, _rectDestWarningWaterMark, _rectSourceWarningWaterMark, Color.FromNonPremultiplied(64, 42, 00, 40), 0, Vector2.Zero, SpriteEffects.FlipVertically, 0);
                spriteBatch.Draw(LoaderTextureFont.Atlas, _destIconWarning, _rectSourceWarning, Theme.Instance.IconColor);
            }

            _labels[0].Draw(spriteBatch);
            _labels[1].Draw(spriteBatch);

            for (byte i = 0; i < _buttons.Length; i++)
            {
                _buttons[i].Draw(GraphicInstance.SpriteBatch);
            }
        }

        /// <summary>
        /// Ignores input once a button has been pressed. Otherwise it offers the click to the
        /// buttons in order and stops at the first one that reports it.
        /// </summary>
        private void Click()
        {
            if (!_toDelete)
                for (byte i = 0; i < _buttons.Length; i++)
                {
                    if (_buttons[i].ClickInControl())
                        break;
                }
        }

        private static void WriteLog(string title, string text, int timeWaiting)
        {
            // A timeWaiting of 0 or less is logged as the no-limit text, matching the unlimited
            // wait in Show and ShowModalPrivate.
            string time = timeWaiting > 0 ? timeWaiting.ToString() + " мс" : "необмежено часом";
            Logs.Main.Info("MESSAGE BOX: '" + title + "' '" + text + "' " + time);
        }
    }
}
