/*
 * Shows a vertical list of controls in rows of fixed height, with a scroll bar when they don't all
 * fit. Items holds every row control, and _listShownItems holds the consecutive indices of the
 * rows now in view. Scrolling does not clip drawing. Instead, Up and Down move every item's
 * position by one row and slide the index window by one. The scroll bar handler repeats them until
 * the window starts at the row that matches the bar value. The _changing flag is raised during
 * these edits, and Draw and ClickInControl skip the list while it is set.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Terminal.Service.Loging;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using XNA.Themes;

namespace XNA.Controls
{
    /// <summary>
    /// Список с ScrollBar, который может в себя включать все
    /// </summary>
    public class ListPayments : Control
    {
        /// <summary>
        /// Rows scrolled past the top, from 0 to _quantityOutSide.
        /// </summary>
        private int _pos;
        /// <summary>
        /// Rows that do not fit in view: Items.Count minus the visible row count. SetStep sets it.
        /// </summary>
        private int _quantityOutSide;
        private int _maxLimit;
        private int _minLimit;
        private int _capacity;
        private int _itemHeight;
        private bool _changing;
        private ScrollBar _scrollBar;
        private Rectangle _rectangleItems;
        /// <summary>
        /// Indices into Items of the visible rows, in ascending consecutive order.
        /// </summary>
        private List<int> _listShownItems;

        /// <summary>
        /// Список с Scroll-ом
        /// </summary>
        /// <param name="x">Относительно парента</param>
        /// <param name="y">Относительно парента</param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="itemHeight"></param>
        public ListPayments(int x, int y, int width, int height, int itemHeight)
        {
            _itemHeight = itemHeight;
            // Rounds height to the nearest multiple of itemHeight. Example: with itemHeight 100, a
            // height of 430 becomes 400 and 470 becomes 500.
            height = height % _itemHeight < _itemHeight / 2 ? height - height % _itemHeight : height + _itemHeight - height % _itemHeight;
            Rect = new Rectangle(x, y, width, height);
            Items = new List<Control>();
            _listShownItems = new List<int>();
            _pos = 0;
            //ScrollBar
            _scrollBar = new ScrollBar(x - 6 + width, y, height, true);
            _scrollBar.OnValueChanged += ScrollBar_OnValueChanged;
            Font = Fonts.OpenSans15;

            _rectangleItems = new Rectangle(x, y, width - 17, height);
            _maxLimit = y + height - 116;
            _minLimit = y + 15;
            _capacity = height / _itemHeight;
        }

        /// <summary>
        /// Synchronized locks on this instance, so scroll handling from different threads runs one
        /// at a time.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void ScrollBar_OnValueChanged(float val)
        {
            if (_listShownItems.Count == 0) return;
            // Near the end of the bar, an extra Down is taken first.
            if (val > 0.999f) Down();
            // Maps the bar value 0..1 to the index of the first visible row. Example: 6 rows
            // outside and value 0.5 give 3, so Down repeats until the window starts at row 3.
            var a = (int)Math.Round(_quantityOutSide * val, MidpointRounding.AwayFromZero);
            while (true)
            {
                // _listShownItems is not empty here; an empty list returns above.
                if (a > _listShownItems[0]) Down();
                else if (a < _listShownItems[0]) Up();
                else break;
            }
        }

        public List<Control> Items { get; set; }

        public override bool Enabled
        {
            get => base.Enabled;
            set
            {
                base.Enabled = value;
                // Skips the scroll bar while it is still null.
                if (_scrollBar != null)
                    _scrollBar.Enabled = value;
            }
        }


        public void Add(Control control)
        {
            // A control's own X and Y act as offsets within the list. The first row starts at the
            // list's top, and each later row goes one itemHeight below the last item's current Y,
            // which already includes any scroll shift.
            _changing = true;
            //пустой ли список
            if (Items.Count == 0)
                control.SetPosition(Rect.X + control.Rect.X, Rect.Y + control.Rect.Y);
            else
                control.SetPosition(Rect.X + control.Rect.X, Items[Items.Count - 1].Rect.Y + _itemHeight);
            Items.Add(control);
            SetStep();


            //если добавили лишний элемент, чтоб уйти скролом в конец
            if (Items.Count - 1 > _listShownItems.Count - 1)
            {
                _scrollBar.Value = 1;
            }
            _changing = false;

        }

        public void AddTitle(string text, object tag)
        {
            if (string.IsNullOrEmpty(text)) text = "-";
            // textSize receives the measured text size used to centre the label.
            text = ControlHelper.TextCentering(text, Fonts.OpenSansBold16, out var textSize);

            var panel = new Panel(0, 0, Rect.Width - 30, _itemHeight - 10, PanelType.SemitransparentRounded, ButtonZoomableRadius.RoundedRect20);
            panel.Color = Theme.Instance.ListBoxBackColor;
            var label = new Label((Rect.Width - (int)textSize.X) / 2, (_itemHeight + 15 - (int)textSize.Y) / 2, Color.Yellow, Fonts.OpenSansBold16);
            label.SetText(text);
            panel.Controls.Add(label);
            panel.Tag = tag;
            Add(panel);
        }

        public void Clear()
        {
            _changing = true;
            // Only the lists and counters are reset; the scroll bar value is left as it was.
            Items.Clear();
            _listShownItems.Clear();
            _pos = 0;
            _quantityOutSide = 0;
            _changing = false;
        }

        private void SetStep()
        {
            _changing = true;
            // Once rows overflow, only _quantityOutSide is updated and the visible window keeps
            // its size. While they fit, every index is shown. Example: with itemHeight 100 and
            // height 400, four items show 0..3; a fifth makes 500 > 400 and _quantityOutSide 1.
            if (Items.Count * _itemHeight > Rect.Height)
            {
                _quantityOutSide = Items.Count - _listShownItems.Count;
            }
            else
            {
                _pos = 0;
                _listShownItems.Clear();
                for (var i = 0; i < Items.Count; i++) _listShownItems.Add(i);
            }

            _changing = false;
        }

        public override void Draw()
        {
            Draw(GraphicInstance.SpriteBatch);
        }

        public override void Draw(SpriteBatch spriteBatch)
        {
            if (!Visibled || _changing) return;
            // Draws at most as many rows as fit in the height.
            int l = Rect.Height / _itemHeight;
            for (var i = 0; i < l; i++)
            {
                if (i < _listShownItems.Count)
                    Items[_listShownItems[i]].Draw(spriteBatch);
            }
            // The bar is drawn only when some rows are out of view.
            if (Items.Count > _listShownItems.Count)
                _scrollBar.Draw(GraphicInstance.SpriteBatch);
        }

        public override bool ClickInControl()
        {
            if (!Visibled || !Enabled || _changing) return false;
            else if (Items.Count > _listShownItems.Count && _scrollBar.ClickInControl())
                return true;
            else
            {
                // Visible rows are checked in order, stopping at the first that takes the click.
                // An exception from a row is logged and counts as no click.
                var ret = false;

                try
                {
                    for (var i = 0; i < _listShownItems.Count; i++)
                    {
                        if (Items[_listShownItems[i]].ClickInControl())
                        {
                            return true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logs.AppError.Warning(ex.ToString());
                }

                return ret;
            }
        }

        public override void SetPosition(int x, int y)
        {
            // Turns the absolute target into a relative move, so the scroll bar, the limits and
            // every item move with the list.
            Offset(x - Rect.X, y - Rect.Y);
        }

        public override void Offset(int x, int y)
        {
            Rect.Offset(x, y);
            _scrollBar.Offset(x, y);
            _rectangleItems.Offset(x, y);
            _maxLimit += y;
            _minLimit += y;
            var c = Items.Count;
            for (var i = 0; i < c; i++)
            {
                Items[i].Offset(x, y);
            }
        }

        private void Up()
        {
            _changing = true;
            try
            {
                if (_pos > 0)
                {
                    _pos--;
                    _listShownItems.RemoveAt(_listShownItems.Count - 1);
                    // Example: window 3..6 becomes 2..5, and each item moves one row down, so item
                    // 2 lands where item 3 was.
                    _listShownItems.Insert(0, _listShownItems[0] - 1);
                    for (var i = 0; i < Items.Count; i++)
                    {
                        Items[i].SetPosition(Items[i].Rect.X, Items[i].Rect.Y + _itemHeight);
                    }
                }
            }
            catch
            {
            }

            _changing = false;
        }

        public void MoveThumb(float val)
        {
            // Scrolls from code by setting the scroll bar value.
            _scrollBar.Value = val;
        }

        private void Down()
        {
            _changing = true;
            try
            {
                if (_pos < _quantityOutSide)
                {
                    _pos++;
                    _listShownItems.RemoveAt(0);
                    // The reverse of Up: window 2..5 becomes 3..6, and each item moves one row up.
                    _listShownItems.Add(_listShownItems[_listShownItems.Count - 1] + 1);
                    for (var i = 0; i < Items.Count; i++)
                    {
                        Items[i].SetPosition(Items[i].Rect.X, Items[i].Rect.Y - _itemHeight);
                    }
                }
            }
            catch
            {
            }

            _changing = false;
        }
    }
}
