/*
 * A vertical list control that stacks child controls at a fixed row height and shows a window of
 * them, with a scrollbar when they overflow. Scrolling moves each item by one row through
 * SetPosition, while _listShownItems holds the indices now in view; Draw and ClickInControl use
 * that window to pick rows. ScrollBar_OnValueChanged turns the bar's value into a target top index
 * and steps Up or Down until the window starts there. Add, RemoveAt and SetStep rebuild the window
 * and the overflow count. Mutating methods set _changing so drawing and input skip the list while
 * its state is changing.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Terminal.Service.Loging;
using XNA.Themes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;


namespace XNA.Controls
{
    public class ListBoxUniversal : Control
    {
        /// <summary>
        /// _pos is how many rows the list is scrolled down from the top; _quantityOutSide is how
        /// many items lie outside the window and is the upper bound for _pos in Down.
        /// </summary>
        private int _pos, _quantityOutSide;
        /// <summary>
        /// Vertical bounds derived from the constructor's y and height; Offset shifts them with the
        /// control.
        /// </summary>
        private int _maxLimit, _minLimit;
        /// <summary>
        /// Number of whole rows that fit in the height; RemoveAt caps the rebuilt window at this
        /// size.
        /// </summary>
        private int _capacity;

        private int _itemHeight;
        private int _selectedIndex;
        /// <summary>
        /// True while positions and the shown window are being changed; Draw and ClickInControl
        /// return early while it is set.
        /// </summary>
        private bool _changing;
        private bool _enabled;

        private ScrollBar _scrollBar;
        /// <summary>
        /// Item area, 17 pixels narrower than Rect to leave room for the scrollbar; used for click
        /// hit tests.
        /// </summary>
        private Rectangle _rectangleItems;

        /// <summary>
        /// Ascending, consecutive indices into Items of the rows in view; entry 0 is the top row.
        /// </summary>
        private readonly List<int> _listShownItems;

        private Plate _plate;
        public Color SeparatorColor;
        public bool Selectable;

        public Control SelectedItem
        {
            get
            {
                // Gives null when nothing is selected, such as -1 after Clear or a removed
                // selected row.
                if (_selectedIndex < 0 || _selectedIndex > Items.Count - 1)
                    return null;

                return Items[_selectedIndex];
            }
        }

        public event Action<object, int> IndexOnChanged;

        public Color BackColor { get=>_plate.Color; set=> _plate.Color=value; }

        public ListBoxUniversal(int x, int y, int width, int height, int itemHeight)
        {
            _itemHeight = itemHeight;

            // Rounds the height to the nearest multiple of the row height, with half a row or more
            // rounding up: with itemHeight 30, height 100 has remainder 10 and becomes 90, and 110
            // has remainder 20 and becomes 120.
            height = height % _itemHeight < _itemHeight / 2
                ? height - height % _itemHeight
                : height + _itemHeight - height % _itemHeight;

            Rect = new Rectangle(x, y, width, height);

            Items = new List<Control>();
            _listShownItems = new List<int>();

            _pos = 0;
            _selectedIndex = -1;
            _scrollBar = new ScrollBar(x - 6 + width, y, height, true);
            _scrollBar.OnValueChanged += ScrollBar_OnValueChanged;

            Font = Fonts.OpenSans15;
            _rectangleItems = new Rectangle(x, y, width - 17, height);
            _maxLimit = y + height - 100 - 16;
            _minLimit = y + 15;
            _capacity = height / _itemHeight;

            _plate = new Plate(x,y,width,height + 1,false);
            _plate.Color = Theme.Instance.ListBoxBackColor;
            SeparatorColor = Theme.Instance.ListBoxSeparatorColor;

            Selectable = true;
        }

        /// <summary>
        /// Locks on the instance, so concurrent value changes on one list run one at a time.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void ScrollBar_OnValueChanged(float val)
        {

            // At the very end of the bar, one extra row step is taken before the target is
            // computed.
            if (val > 0.999f) Down();
            // Target top index: with 10 items outside and val 0.35, 3.5 rounds away from zero to
            // 4, and the loop steps Down until _listShownItems[0] is 4.
            int quantity = (int)Math.Round(_quantityOutSide * val,MidpointRounding.AwayFromZero);
            if (!_listShownItems.Any()) return;
            
            while (true)
            {
                if (quantity > _listShownItems[0])
                    Down();
                else if (quantity < _listShownItems[0])
                    Up();
                else break;
            }
        }

        public List<Control> Items { get; set; }

        public int SelectedIndex
        {
            get => _selectedIndex;
            // The index is stored first; the event is raised only when the item itself does not
            // handle the current click.
            set
            {
                _selectedIndex = value;
                if(!Items[_selectedIndex].ClickInControl())
                    IndexOnChanged?.Invoke(Items[_selectedIndex], _selectedIndex);
            }
        }

        public override bool Enabled
        {
            get => _enabled;
            set
            {
                _enabled = value;
                // _scrollBar is assigned in the constructor, so this check covers any Enabled
                // assignment made before that point.
                if(_scrollBar!=null)
                    _scrollBar.Enabled = value;
            }
        }

        /// <summary>
        /// The control's own Rect.X and Rect.Y act as offsets. The first item goes at the list
        /// origin plus that offset, and each later item goes one row below the last item's Y (last
        /// at 250 with itemHeight 30 gives 280).
        /// </summary>
        public bool Add(Control control)
        {
            _changing = true;
            if(Items.Count==0)
                control.SetPosition(Rect.X + control.Rect.X, Rect.Y + control.Rect.Y);
            else
                control.SetPosition(Rect.X + control.Rect.X, Items[Items.Count-1].Rect.Y + _itemHeight);

            Items.Add(control);
            SetStep();
            // True only once items overflow, because SetStep otherwise fills the window with every
            // item; the thumb is then sent to the end.
            if (Items.Count - 1 > _listShownItems.Count - 1)
            {
                _scrollBar.Value = 1;
            }
            _changing = false;
            return true;
        }

        /// <summary>
        /// Throws for an index outside Items; removing the last item falls through to Clear.
        /// </summary>
        public void RemoveAt(int index)
        {
            if (index < 0 || index > Items.Count - 1)
            {
                throw new Exception(string.Format("Selected index ({0}) not exist in list", index));
            }
            _changing = true;
            Items.RemoveAt(index);

            if (Items.Count == 0)
            {
                Clear();
                return;
            }

            // The old top is read before the window is cleared, because the rebuild starts from
            // it.
            var oldTop = _listShownItems[0];
            _listShownItems.Clear();

            // When the first item sits above the list top, the list is scrolled. Items before the
            // removed one move down a row so the gap closes from above, and the window starts one
            // index earlier.
            if (Items[0].Rect.Y < Rect.Y)
            {
                _pos--;
                for (int i = 0; i < index; i++)
                {
                    Items[i].SetPosition(Items[i].Rect.X, Items[i].Rect.Y + _itemHeight);
                }
                for (int i = oldTop - 1; i < Items.Count; i++)
                {
                    _listShownItems.Add(i);
                    if (_listShownItems.Count == _capacity)
                    {
                        break;
                    }
                }
            }
            else
            {
                // When the list is not scrolled, items after the removed one move up a row into
                // the gap.
                for (int i = index; i < Items.Count; i++)
                {
                    Items[i].SetPosition(Items[i].Rect.X, Items[i].Rect.Y - _itemHeight);
                }

                for (int i = oldTop; i < Items.Count; i++)
                {
                    _listShownItems.Add(i);
                    if (_listShownItems.Count == _capacity)
                    {
                        break;
                    }
                }
            }

            // A removed selected row leaves nothing selected. A selection after the removed index
            // moves down by one so it stays on the same row.
            if (index == _selectedIndex)
            {
                _selectedIndex = -1;
            }
            else if (index < _selectedIndex)
            {
                _selectedIndex--;
            }
            SetStep();
            MoveThumb(1);
            _changing = false;
        }

        /// <summary>
        /// Empties the items and the window and drops the selection.
        /// </summary>
        public void Clear()
        {
            _changing = true;
            Items.Clear();
            _listShownItems.Clear();
            _selectedIndex = -1;
            _changing = false;
        }

        /// <summary>
        /// Overflowing lists only recompute the count outside the window, e.g. 12 items with 5
        /// shown gives 7. Lists that fit are reset to scroll position 0 with every item in view.
        /// </summary>
        private void SetStep()
        {
            _changing = true;
            if (Items.Count * _itemHeight > Rect.Height)
            {
                _quantityOutSide = Items.Count - _listShownItems.Count;
            }
            else
            {
                _pos = 0;
                _quantityOutSide = 0;
                _listShownItems.Clear();
                for (int i = 0; i < Items.Count; i++)
                    _listShownItems.Add(i);
            }
            _changing = false;
        }
        
        public override void Draw()
        {
            Draw(GraphicInstance.SpriteBatch);
        }
        /// <summary>
        /// Draws the plate and then the translucent yellow highlight, widened by 10 pixels on each
        /// side for a Label. Then it draws each row slot with separators between slots and the
        /// scrollbar only on overflow. Exceptions are logged as warnings.
        /// </summary>
        public override void Draw(SpriteBatch spriteBatch)
        {
            if (!Visibled || _changing) return;
            _plate.Draw(spriteBatch);
            int quantity = Rect.Height / _itemHeight;
            if (Selectable && _listShownItems.Contains(_selectedIndex))
            {
                Control item = Items[_selectedIndex];
                Rectangle rect = Items[_selectedIndex].Rect;
                if (item is Label)
                {
                    rect.X -= 10;
                    rect.Width += 20;
                }
                Primitives2D.FillRectangle(spriteBatch, rect, Color.FromNonPremultiplied(255, 255, 0, 50));
            }
            try
            {
                for (int i = 0; i < quantity; i++)
                {
                    if (i < _listShownItems.Count)
                        Items[_listShownItems[i]].Draw(spriteBatch);
                    // Separators fall at each row boundary except the bottom, so 4 slots give 3
                    // lines.
                    if (i < quantity - 1) Primitives2D.FillRectangle(spriteBatch, new Rectangle(Rect.X + 1, Rect.Y + _itemHeight * (i + 1), Rect.Width - 7, 1), SeparatorColor);
                }
            }
            catch (Exception e)
            {
                Logs.AppError.Warning(e.ToString());
            }
            if (Items.Count > _listShownItems.Count) _scrollBar.Draw(GraphicInstance.SpriteBatch);
        }

        /// <summary>
        /// On overflow the scrollbar gets the click first. A left-button change inside the item
        /// area returns true even if no row is hit. Non-selectable lists forward the click to the
        /// row's item. Selectable lists select a different row on press and forward the click on
        /// release. The row that is already selected gets neither.
        /// </summary>
        public override bool ClickInControl()
        {
            if (!Visibled || !_enabled || _changing) return false;
            if (Items.Count > _listShownItems.Count)
            {
                if (_scrollBar.ClickInControl()) return true;
            }
            bool b = false;
            try
            {
                if (InputManager.Instance.MouseState.LeftButtonStateWasChanged && _rectangleItems.Contains(InputManager.Instance.GetMousePosition()))
                {
                    b = true;
                    for (int i = 0; i < _listShownItems.Count; i++)
                    {
                        // Hit box for slot i, inset 2 pixels from the row top and 3 pixels
                        // shorter: with itemHeight 30, slot 2 spans Y+62 to Y+89.
                        Rectangle rect = new Rectangle(_rectangleItems.X + 1, _rectangleItems.Y + _itemHeight * i + 2, _rectangleItems.Width + 9,
                            _itemHeight - 3);
                        if (rect.Contains(InputManager.Instance.GetMousePosition()))
                        {
                            if (!Selectable)
                            {
                                if (InputManager.Instance.MouseState.LeftButtonStateWasChanged)
                                    Items[_listShownItems[i]].ClickInControl();
                            }
                            else if (_selectedIndex != _listShownItems[i])
                            {
                                if (InputManager.Instance.MouseState.LeftButton == ButtonState.Pressed)
                                    SelectedIndex = _listShownItems[i];
                                else if (InputManager.Instance.MouseState.LeftButtonStateWasChanged)
                                    Items[_listShownItems[i]].ClickInControl();
                            }
                            break;
                        }
                    }
                }
            }
            catch(Exception e)
            {
                Logs.AppError.Warning(e.ToString());
            }
            return b;
        }

        public override void SetPosition(int x, int y)
        {
            // Turns the absolute position into a delta so Offset moves every part together.
            Offset(x - Rect.X, y - Rect.Y);
        }

        public override void Offset(int x, int y)
        {
            Rect.Offset(x, y);
            _scrollBar.Offset(x,y);
            _rectangleItems.Offset(x, y);
            _plate.Offset(x,y);
            _maxLimit += y;
            _minLimit += y;
            // Every item is shifted, not only visible ones, so scrolled rows keep their relative
            // places.
            for (int i = Items.Count, j = 0; j < i; j++)
            {
                Items[j].Offset(x, y);
            }
        }

        /// <summary>
        /// Slides the window up one index and moves every item down a row. It is bounded by _pos
        /// &gt; 0, and exceptions are swallowed so _changing is always reset.
        /// </summary>
        private void Up()
        {
            _changing = true;
            try
            {
                if (_pos > 0)
                {
                    _pos--;

                    // Dropping the last entry before inserting first-1 keeps the window size
                    // unchanged.
                    _listShownItems.RemoveAt(_listShownItems.Count - 1);
                    _listShownItems.Insert(0, _listShownItems[0] - 1);

                    for (int i = 0; i < Items.Count; i++)
                    {
                        Items[i].SetPosition(Items[i].Rect.X, Items[i].Rect.Y + _itemHeight);
                    }
                }
            }
            catch
            {
                // ignored
            }
            _changing = false;
        }

        /// <summary>
        /// RemoveAt passes 1 to send the thumb to the end.
        /// </summary>
        public void MoveThumb(float val)
        {
            _scrollBar.Value = val;
        }

        public void SetUpScroll()
        {
            _scrollBar.SetUpScrollBar();
        }

        /// <summary>
        /// Mirror of Up, bounded by _quantityOutSide: the window slides down one index and every
        /// item moves up a row.
        /// </summary>
        private void Down()
        {
            _changing = true;
            try
            {
                if (_pos < _quantityOutSide)
                {
                    _pos++;

                    _listShownItems.RemoveAt(0);
                    _listShownItems.Add(_listShownItems[_listShownItems.Count - 1] + 1);
                    
                    for (int i = 0; i < Items.Count; i++)
                    {
                        Items[i].SetPosition(Items[i].Rect.X, Items[i].Rect.Y - _itemHeight);
                    }
                }
            }
            catch
            {
                // ignored
            }
            _changing = false;
        }

        /// <summary>
        /// Scrolls one row per recursive call until the selected index is inside the window; -1 is
        /// left alone.
        /// </summary>
        private void ShowSelectedItem()
        {
            if (_selectedIndex > _listShownItems[_listShownItems.Count - 1])
            {
                try
                {
                    Down();
                }
                catch
                {
                    // ignored
                }
                ShowSelectedItem();
            }
            else if (_selectedIndex < _listShownItems[0] && _selectedIndex != -1)
            {
                Up();
                ShowSelectedItem();
            }
            else return;
        }
    }
}
