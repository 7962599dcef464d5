/*
 * Child list bound to one parent control that keeps its children stacked vertically. Add positions
 * a child relative to the parent. Remove closes the gap the child leaves, renumbers Order and can
 * shrink the parent and each ancestor. Remove expects each child's Order to equal its index in
 * _parent.Controls.
 */
using System;
using System.Collections.Generic;
namespace XNA.Controls
{
    public class MyList : List<Control>
    {
        #region Variables
        private Control _parent;
        #endregion

        #region Constructors
        /// <summary>
        /// Initial capacity of 3; the list still grows past it.
        /// </summary>
        public MyList(Control control)
            : base(3)
        {
            _parent = control;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Hides List.Add rather than overriding it, so adds made through a List&lt;Control&gt;
        /// reference skip setting Parent and the offset.
        /// </summary>
        public void Add(Control control)
        {
            control.Parent = _parent;
            control.Offset(_parent.Rect.X, _parent.Rect.Y);
            base.Add(control);
        }

        public void AddRange(IEnumerable<Control> controls)
        {
            foreach (var control in controls)
                Add(control);
        }

        public void Remove(Control control, bool resizeParent)
        {
            base.Remove(control);
            // After removal, later children sit one index lower, so starting at the removed Order
            // visits exactly them; removing a control 20 high moves each of them up by 28.
            for (int i = control.Order; i < _parent.Controls.Count; i++)
            {
                _parent.Controls[i].Order--;
                _parent.Controls[i].Offset(0, -control.Rect.Height - 8);
            }
            if (resizeParent)
                ParentResize(_parent, -control.Rect.Height - 8);
            // A Plate left with one child or none is itself removed from its parent with resizing,
            // which repeats this step one level up.
            if ((_parent is Plate) & (_parent.Controls.Count <= 1 & resizeParent))
                _parent.Parent.Controls.Remove(_parent, true);
        }

        /// <summary>
        /// Grows control by size in height and shifts each later sibling by the same amount, then
        /// repeats on the parent until it reaches a control with no Parent.
        /// </summary>
        private void ParentResize(Control control, int size)
        {
            control.Resize(0, size);
            if (control.Parent != null)
            {
                for (int i = control.Order + 1; i < control.Parent.Controls.Count; i++)
                    control.Parent.Controls[i].Offset(0, size);
                ParentResize(control.Parent, size);
            }
        }
        #endregion

        #region Properties
        public new int Count => base.Count;
        #endregion
    }
}
