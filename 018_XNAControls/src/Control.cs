/*
 * Base class for a tree of drawable controls: each control keeps its children in Controls, draws
 * them in list order and passes click hit-testing down to them until one reports a hit. It also
 * supports drag-to-reorder among siblings. BeginMove saves the dragged child's starting rectangle
 * on the parent and disables the other siblings. While dragging, the parent's Draw finds the
 * nearest sibling index, stores it in CloseTo and draws an arrow marker there. EndMove or
 * CancelMove then use CloseTo and the saved rectangle to reinsert the child, and Replacing
 * restacks all siblings. Static members send keyboard input to one focused text editor shared by
 * all controls, and raise a global TotalMessage event for clicks.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using Microsoft.Xna.Framework.Input;
using System.Text;
using System.Threading;
using System.Linq;
using Terminal.Service.Loging;

namespace XNA.Controls
{
    public abstract class Control : IDisposable
    {
        #region Vars

        /// <summary>
        /// This is a public field, not a property, so Offset, Resize and Rect.Offset can change X,
        /// Y, Width and Height in place; a property would hand back a copy of the struct.
        /// </summary>
        public Rectangle Rect;
        protected SpriteFont _font;
        /// <summary>
        /// Snapshot of a dragged child's rectangle, written onto the parent by the child's
        /// BeginMove. Draw measures distances from its Y, and CancelMove puts the child back at its
        /// X and Y.
        /// </summary>
        protected Rectangle MovingChild;
        /// <summary>
        /// Last first-pressed key seen by UpdateKeyboard, shared by all controls, so a held key
        /// acts only once until all keys are released or a different key comes first.
        /// </summary>
        static Keys _lastPressedKey;

        #endregion

        #region Properties

        public Control Parent { get; set; }
        public virtual bool Enabled { get; set; }
        /// <summary>
        /// Index of this control within its parent's Controls. Replacing rewrites it for every
        /// sibling, and EndMove compares it with the parent's CloseTo to decide whether the child
        /// moves down or up.
        /// </summary>
        public int Order { get; set; }

        /// <summary>
        /// объект может перемещаться друг относительно друга. Если false - положение объекта фиксированно
        /// </summary>
        public bool EnableMoving { get; set; }

        public MyList Controls { get; set; }
        protected Vector2 InsertPosition { get; set; } //temp postition for arrange
        public abstract void SetPosition(int x, int y);
        public abstract void Offset(int x, int y);

        public virtual SpriteFont Font
        {
            get
            {
                return _font;
            }
            set
            {

                _font = value;
            }
        }

        /// <summary>
        /// Set by a child's BeginMove and cleared by EndMove or CancelMove; it switches Draw and
        /// ClickInControl to their drag-mode paths.
        /// </summary>
        protected bool IsChildMoving { get; set; } // have child moving
        public bool IsMoving { get; set; }

        public string Unit { get; set; }
        public string Name { get; set; }
        public object Tag { get; set; }
        public virtual bool Visibled { get; set; }

        #endregion



        /// <summary>
        /// Raised with the new editor first and the previous one second. The previous editor is
        /// passed only if it was active when replaced, otherwise null. The event is not raised when
        /// focus is set to null.
        /// </summary>
        public static event Action<ITextEditor, ITextEditor> OnFocusedTextEditor;
        static ITextEditor _focusedTextEditor;
        public static ITextEditor FocusedTextEditor
        {
            get { return _focusedTextEditor; }
            set
            {
                // Assigning the editor that is already focused does nothing, so Actived is not set
                // again and the event is not raised twice.
                if (_focusedTextEditor != value)
                {
                    ITextEditor oldEditor = null;
                    if (_focusedTextEditor != null)
                    {
                        if (_focusedTextEditor.Actived)
                        {
                            _focusedTextEditor.Actived = false;
                            oldEditor = _focusedTextEditor;
                        }
                    }
                    _focusedTextEditor = value;
                    if (_focusedTextEditor != null)
                    {
                        _focusedTextEditor.Actived = true;
                        if (OnFocusedTextEditor != null)
                            OnFocusedTextEditor(_focusedTextEditor, oldEditor);
                    }
                }
            }
        }

        /// <summary>
        /// Source rectangle in the shared atlas for the insertion arrow drawn during a drag.
        /// </summary>
        public static Rectangle RectArrow { get; set; }

        /// <summary>
        /// Drop target index written by Draw during a drag. It is the nearest sibling's index, or
        /// Controls.Count when the spot below the last child of a Plate is nearest. EndMove reads
        /// it on the parent, so the value comes from the parent's most recent Draw.
        /// </summary>
        protected int CloseTo { get; private set; }

        #region События
        /// <summary>
        /// Событие, появляющееся при нажатни на кнопку
        /// </summary>
        public static event Action<string, string> TotalMessage;
        #endregion
        //Конструктор!
        /// <summary>
        /// Конструктор!
        /// </summary>
        protected Control()
        {
            Controls = new MyList(this);
            Enabled = true;
            Visibled = true;
            // Set through the field rather than the virtual Font property, so an overriding setter
            // such as ExtendedCheckBox's does not run before the subclass constructor has set up
            // its state.
            _font = Fonts.OpenSans16;
            // A single space is the default name; SendClickEvent checks for it to log controls
            // that were never named.
            Name = " ";
        }

        /// <summary>
        /// протеределить событие в зависимости от объекта будет ли нажат один раз или нужно ждать пока отпустят клавишу
        /// </summary>
        protected void SendClickEvent(string label)
        {
            // When the control still has the default space name and no Unit, a debug line with the
            // cleaned stack trace shows where the click came from.
            if (this.Name == " " && string.IsNullOrEmpty(this.Unit))
                Terminal.Service.Loging.Logs.Debug.Debug("Кнопка з пробелом вместо имени из " + LogsUtils.CleanStackTrace(Environment.StackTrace));
            // Unit, when not empty, is used as the sender identifier instead of Name; label is
            // passed through as the second argument.
            TotalMessage?.Invoke(string.IsNullOrEmpty(this.Unit) ? this.Name : this.Unit, label);
        }

        /// <summary>
        /// протередение метода отображения
        /// </summary>
        public virtual void Draw()
        {

            Draw(GraphicInstance.SpriteBatch);
        }

        /// <summary>
        /// протередение метода отображения
        /// </summary>
        public virtual void Draw(SpriteBatch spriteBatch)
        {
            // Drag mode: every child except the dragged one is drawn, and the loop also finds the
            // sibling whose top edge is nearest the dragged child's current Y. Then the arrow is
            // drawn, and the dragged child last, on top of the rest.
            if (IsChildMoving)
            {
                Control ChildMoving = Controls.SingleOrDefault(x => x.IsMoving);
                int DestY = -50;
                
                int Level = Controls.IndexOf(ChildMoving);
                // The starting distance is how far the dragged child has moved from its original
                // Y, so a sibling must be closer than that to become the target. Example: started
                // at Y 100, now at 180, dest 80; a sibling at Y 200 is 20 away, so it becomes
                // CloseTo and the arrow goes to Y 180.
                int dest = Math.Abs(ChildMoving.Rect.Y - MovingChild.Y);
                // The arrow starts 20 pixels above the original slot and moves whenever a closer
                // candidate is found.
                DestY = MovingChild.Y - 20;

                CloseTo = Level;

                lock (Controls)
                {
                    for (int i = 0; i < Controls.Count; i++)
                    {
                        if (Controls[i] == null)
                            continue;
                        // The dragged child is skipped here so it is drawn after everything else.
                        if (i == Level) continue;
                        Controls[i].Draw(spriteBatch);

                        // Children lying entirely above 0, or shorter than 50, are drawn but not
                        // considered as targets.
                        if (Controls[i].Rect.Y + Controls[i].Rect.Height < 0 || Controls[i].Rect.Height < 50)
                            continue;
                        // The loop stops at the first child whose top is below 950, so later
                        // children are neither drawn nor considered.
                        if (Controls[i].Rect.Y > 950)
                        {
                            break;
                        }

                        // The child directly below the dragged one is excluded: with CloseTo equal
                        // to Level + 1, EndMove would insert the child back at its own index.
                        if (Math.Abs(Controls[i].Rect.Y - ChildMoving.Rect.Y) < dest && i - Level != 1)
                        {
                            CloseTo = i;
                            dest = Math.Abs(Controls[i].Rect.Y - ChildMoving.Rect.Y);
                            DestY = Controls[CloseTo].Rect.Y - 20;

                        }

                        // For a Plate whose dragged child is not last, the spot just below the
                        // parent's bottom edge is also a candidate. Choosing it sets CloseTo to
                        // Controls.Count, so EndMove moves the child to the end.
                        if (this is Plate && Controls.Count - 1 != Level)
                        {
                            if (i - Level == 1) continue;
                            if (Math.Abs((Rect.Y + Rect.Height) - (ChildMoving.Rect.Y)) < dest)
                            {
                                CloseTo = Controls.Count;
                                dest = Math.Abs((Rect.Y + Rect.Height) - (ChildMoving.Rect.Y));
                                DestY = Rect.Y + Rect.Height - 20;
                            }
                        }
                    }
                }

                // The arrow is drawn at x 0, 20 pixels above the chosen target's top.
                spriteBatch.Draw(LoaderTextureFont.Atlas, new Vector2(0, DestY), RectArrow, Color.White);
                if (ChildMoving != null)
                    ChildMoving.Draw(spriteBatch);
            }
            else
            {
                lock (Controls)
                {
                    for (int i = 0; i < Controls.Count; i++)
                    {
                        if (Controls[i] != null)
                            Controls[i].Draw(spriteBatch);
                        else
                        {
                            // In normal mode a null child throws, and the message carries this
                            // control serialized to JSON; the drag path above skips null children
                            // instead.
                            throw new NullReferenceException("Не задана ссылка на внутренний контрол " + Newtonsoft.Json.JsonConvert.SerializeObject(this));
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Если точка клика попала в контрол - запрещаем нажатие на кнопки на картинке, чтобы не приходили события на нняжатие несколько раз.
        /// </summary>
        /// <returns></returns>
        public virtual bool ClickInControl()
        {
            // During a drag only the dragged child gets click handling, and the method then
            // returns false whatever that child reports.
            if (IsChildMoving)
            {
                var ChildMoving = Controls.SingleOrDefault(x => x.IsMoving);
                ChildMoving.ClickInControl();

            }
            else
            {
                lock (Controls)
                {
                    for (int i = 0; i < Controls.Count; i++)
                    {
                        // Children lying entirely above 0 or starting below 950 are skipped. The
                        // first child that reports a hit ends the loop, so one click reaches one
                        // control.
                        if (Controls[i] == null || Controls[i].Rect.Y + Controls[i].Rect.Height < 0 || Controls[i].Rect.Y > 950)
                            continue;
                        if (Controls[i].ClickInControl())
                            return true;
                    }
                }
            }

            return false;

        }

        public virtual Control Clone()
        {
            // Returns this same instance, not a copy, unless a subclass overrides it.
            return this;
        }

        /// <summary>
        /// Uses Parent, so it must be set. Saves the starting rectangle on the parent and disables
        /// every sibling for the drag, then flags the parent so its Draw switches to drag mode.
        /// </summary>
        protected void BeginMove()
        {
            IsMoving = true;
            Parent.MovingChild = new Rectangle(Rect.X, Rect.Y, Rect.Width, Rect.Height);
            for (byte i = 0; i < Parent.Controls.Count; i++)
            {
                if (Parent.Controls[i] == this)
                    continue;
                Parent.Controls[i].Enabled = false;
            }
            Parent.IsChildMoving = true;
        }

        /// <summary>
        /// Clears the parent's drag flag first, then reinserts the dragged child at the parent's
        /// CloseTo. Example moving down: Order 1, CloseTo 4, height 40. Siblings 2 and 3 slide up
        /// one pixel per step for 49 steps (i from 0 to 48). The child is placed 48 pixels above
        /// sibling 4's top, removed, inserted at index 3, and its Order becomes 3.
        /// </summary>
        protected void EndMove()
        {
            Parent.IsChildMoving = false;
            var ChildMoving = Parent.Controls.SingleOrDefault(x => x.IsMoving);

            if (ChildMoving == null)
                return;
            if (Order < Parent.CloseTo)
            {
                // The animation blocks the calling thread, sleeping at least one millisecond after
                // each one-pixel step.
                for (int i = 0; i <= ChildMoving.Rect.Height + 8; i++)
                {
                    for (int i1 = Order + 1; i1 < Parent.CloseTo; i1++)
                    {
                        Parent.Controls[i1].Offset(0, -1);
                    }
                    Thread.Sleep(1);
                }
                Thread.Sleep(50);

                // correct position
                if (Parent.CloseTo == Parent.Controls.Count)
                    ChildMoving.SetPosition(ChildMoving.Rect.X, Parent.Controls[Parent.CloseTo - 1].Rect.Y - ChildMoving.Rect.Height - 8);
                else
                    ChildMoving.SetPosition(ChildMoving.Rect.X, Parent.Controls[Parent.CloseTo].Rect.Y - ChildMoving.Rect.Height - 8);
                // The target index is taken before Remove; since the child sat before the target,
                // removing it shifts the target down by one, so it is inserted at CloseTo - 1.
                Parent.Controls.Remove(ChildMoving, false);
                Parent.Controls.Insert(Parent.CloseTo - 1, ChildMoving);
                ChildMoving.Order = Parent.CloseTo - 1;

            }
            else if (Order > Parent.CloseTo)
            {
                // Moving up: siblings from CloseTo up to, but not including, the old index slide
                // down one pixel per step. The child takes CloseTo's slot with no index shift,
                // because it was removed from after the target.
                for (int i = 0; i <= ChildMoving.Rect.Height + 8; i++)
                {
                    for (int i1 = Parent.CloseTo; i1 < Order; i1++)
                    {
                        Parent.Controls[i1].Offset(0, 1);
                    }

                    Thread.Sleep(1);
                }
                Thread.Sleep(50);
                ChildMoving.SetPosition(ChildMoving.Rect.X, Parent.Controls[Parent.CloseTo].Rect.Y - ChildMoving.Rect.Height - 8);
                Parent.Controls.Remove(ChildMoving, false);
                Parent.Controls.Insert(Parent.CloseTo, ChildMoving);
                ChildMoving.Order = Parent.CloseTo;
            }


            IsMoving = false;
            // Siblings are disabled here again; Replacing, called last, re-enables all of them
            // except this control.
            for (byte i = 0; i < Parent.Controls.Count; i++)
            {
                if (Parent.Controls[i] == this)
                    continue;
                Parent.Controls[i].Enabled = false;
            }
            Replacing();
        }

        /// <summary>
        /// Puts the child back at the position BeginMove saved on the parent, then Replacing
        /// restacks and re-enables the siblings.
        /// </summary>
        protected void CancelMove()
        {
            Parent.IsChildMoving = false;
            SetPosition(Parent.MovingChild.X, Parent.MovingChild.Y);
            IsMoving = false;
            Replacing();
        }

        /// <summary>
        /// Stacks all siblings from top to bottom, starting 8 pixels below the parent's top with an
        /// 8-pixel gap and keeping each X. It then renumbers Order to match list positions.
        /// Example: parent Y 100, heights 40 and 60, giving Y 108 and 156.
        /// </summary>
        private void Replacing()
        {
            int startForReplacing = Parent.Rect.Y + 8;

            // не делать в цикле тк за счет доступов к св-вам будет уменьшаться скорость перемещения

            Parent.Controls[0].SetPosition(Parent.Controls[0].Rect.X, startForReplacing);
            for (byte i = 1; i < Parent.Controls.Count; i++)
            {
                startForReplacing += Parent.Controls[i - 1].Rect.Height + 8;
                Parent.Controls[i].SetPosition(Parent.Controls[i].Rect.X, startForReplacing);
            }

            for (byte i = 0; i < Parent.Controls.Count; i++)
            {
                if (Parent.Controls[i] != this)
                    Parent.Controls[i].Enabled = true;
                Parent.Controls[i].Order = i;
            }
        }

        /// <summary>
        /// Only Width and Height change; the position and the children are left as they are.
        /// </summary>
        public virtual void Resize(int deltaWidth, int deltaHeight)
        {
            Rect.Width += deltaWidth;
            Rect.Height += deltaHeight;
        }

        /// <summary>
        /// Handler for the window's text-input event. Editing keys map to editor commands, and
        /// Escape and Tab are ignored. Any other key inserts the event's character into the focused
        /// editor, if there is one.
        /// </summary>
        public static void Window_TextInput(object sender, TextInputEventArgs e)
        {
            switch (e.Key)
            {
                case Keys.Escape:
                    break;
                case Keys.Back:
                    _focusedTextEditor?.Backspace();
                    break;
                case Keys.Delete:
                    _focusedTextEditor?.DeleteSymbol();
                    break;
                case Keys.Enter:
                    _focusedTextEditor?.NewLine();
                    break;
                case Keys.Right:
                    _focusedTextEditor?.MoveCursorRight();
                    break;
                case Keys.Left:
                    _focusedTextEditor?.MoveCursorLeft();
                    break;
                case Keys.Tab:
                    break;
                default:
                    _focusedTextEditor?.InsertSymbol(e.Character);
                    break;
            }
        }

        /// <summary>
        /// Polled handler for navigation keys. Only the first entry of the pressed-key array
        /// counts, and an action fires only when that key changes, so holding Down moves the cursor
        /// once. Releasing all keys resets the stored key, so the next press fires again.
        /// </summary>
        public static void UpdateKeyboard()
        {
            KeyboardState newState = Keyboard.GetState();
            Keys[] keys = newState.GetPressedKeys();
            if (keys.Length > 0)
            {
                if (keys[0] != _lastPressedKey)
                {
                    _lastPressedKey = keys[0];
                    switch (keys[0])
                    {
                        case Keys.End:
                            _focusedTextEditor?.MoveCursorEnd();
                            break;
                        case Keys.Home:
                            _focusedTextEditor?.MoveCursorHome();
                            break;
                        case Keys.Up:
                            _focusedTextEditor?.MoveCursorUp();
                            break;
                        case Keys.Down:
                            _focusedTextEditor?.MoveCursorDown();
                            break;
                        case Keys.Left:
                            _focusedTextEditor?.MoveCursorLeft();
                            break;
                        case Keys.Right:
                            _focusedTextEditor?.MoveCursorRight();
                            break;
                    }
                }
            }
            else
                _lastPressedKey = Keys.None;
        }

        /// <summary>
        /// Shortens text wider than limitedSize pixels and adds "...". The budget is cut by the
        /// width of "@..." plus one. Characters are appended until the built string exceeds that
        /// budget, keeping the one that crosses it, and then the ellipsis is added. Example: limit
        /// 100, "@..." 30 wide, budget 69.
        /// </summary>
        protected string ReduceText(string source, SpriteFont font, int limitedSize)
        {
            if (font.MeasureString(source).X > limitedSize)
            {
                limitedSize -= (int)font.MeasureString("@...").X + 1;
                var result = new StringBuilder();
                foreach (var chartacter in source)
                {
                    result.Append(chartacter);
                    if (font.MeasureString(result.ToString()).X > limitedSize)
                    {
                        break;
                    }
                }
                result.Append("...");
                return result.ToString();
            }
            else
                return source;
        }

        /// <summary>
        /// On a FormatException it logs the parameters joined by spaces and returns the text
        /// unformatted; other exceptions are not caught here.
        /// </summary>
        protected string FormatText(string text, params object[] parametres)
        {
            try
            {
                return String.Format(text, parametres);
            }
            catch (FormatException ex)
            {
                string rep = String.Empty;
                foreach (var item in parametres)
                {
                    rep += item + " ";
                }
                Logs.AppError.Warning($"Ошибка форматирования. Текст: {text} параметры: {rep}{Environment.NewLine}{ex.ToString()}");
            }
            return text;
        }

        /// <summary>
        /// Walks the tree depth-first, calling DisposeX on every child before its parent.
        /// </summary>
        public void Dispose()
        {
            DisposeControl(this);
        }

        private void DisposeControl(Control control)
        {
            for (int j = 0; j < control.Controls.Count; j++)
            {
                DisposeControl(control.Controls[j]);
            }

            if (control != null)
                control.DisposeX();
        }

        /// <summary>
        /// Empty hook that subclasses override to release their own resources during Dispose.
        /// </summary>
        protected virtual void DisposeX()
        {

        }
    }
}
