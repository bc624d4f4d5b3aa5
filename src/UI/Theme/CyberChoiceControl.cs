/*
 * Draws a rounded, focus-aware selector and lets the user pick from a popup menu that is rebuilt
 * each time it opens. A left mouse release, Enter, Space or F4 opens the menu, while Up and Down
 * change the selection directly. Every change, from the menu or the keys, goes through the
 * SelectedIndex setter, which normalizes the value, updates Text, repaints and raises
 * SelectedIndexChanged. Adding items repaints the owning control through its collection.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace LanShareAssistant.UI.Theme
{
    /// <summary>
    /// A flat, themed option selector. Native drop-down chrome cannot follow the
    /// theme reliably, so the options are shown in a themed context menu anchored below
    /// the control and at least as wide as it. Callers can use
    /// SelectedIndex/SelectedItem/Items as with a ComboBox.
    /// </summary>
    public sealed class CyberChoiceControl : Control
    {
        public event EventHandler SelectedIndexChanged;

        /// <summary>
        /// A value of -1 means nothing is selected; SelectedItem returns null and nothing is drawn
        /// as the value.
        /// </summary>
        private int selectedIndex = -1;

        public CyberChoiceControl()
        {
            // Items must exist before anything reads Items.Count, which the setter, the key
            // handling and painting all do.
            Items = new ChoiceItemCollection(this);
            Height = 40;
            MinimumSize = new System.Drawing.Size(96, 40);
            BackColor = UiTheme.SurfaceElevated;
            ForeColor = UiTheme.Text;
            Cursor = Cursors.Hand;
            TabStop = true;
            AccessibleRole = AccessibleRole.ComboBox;
            // All drawing happens in OnPaint, double-buffered, and ResizeRedraw repaints the whole
            // face when the size changes.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        public ChoiceItemCollection Items { get; private set; }
        public int SelectedIndex
        {
            get { return selectedIndex; }
            set
            {
                // Out-of-range values become -1 instead of throwing; with 3 items, both 5 and -4
                // clear the selection.
                int normalized = value < -1 ? -1 : (value >= Items.Count ? -1 : value);
                // Returning early on an unchanged index means the event fires only on a real
                // change, so pressing Down on the last item raises nothing.
                if (selectedIndex == normalized) return;
                selectedIndex = normalized;
                Text = Convert.ToString(SelectedItem);
                Invalidate();
                // The handler is copied to a local first, so a handler removed between the null
                // check and the call is not invoked as null.
                EventHandler changed = SelectedIndexChanged;
                if (changed != null) changed(this, EventArgs.Empty);
            }
        }
        public object SelectedItem { get { return selectedIndex < 0 || selectedIndex >= Items.Count ? null : Items[selectedIndex]; } }

        protected override void OnMouseUp(MouseEventArgs args)
        {
            base.OnMouseUp(args);
            if (args.Button == MouseButtons.Left) ShowChoices();
        }

        protected override void OnKeyDown(KeyEventArgs args)
        {
            base.OnKeyDown(args);
            if (args.KeyCode == Keys.Return || args.KeyCode == Keys.Space || args.KeyCode == Keys.F4)
            {
                ShowChoices();
                args.Handled = true;
            }
            else if (Items.Count > 0 && args.KeyCode == Keys.Down)
            {
                // Down from no selection (-1) picks index 0; on the last item Math.Min keeps it in
                // place.
                SelectedIndex = Math.Min(Items.Count - 1, selectedIndex + 1);
                args.Handled = true;
            }
            else if (Items.Count > 0 && args.KeyCode == Keys.Up)
            {
                // Up from no selection or from index 0 selects index 0.
                SelectedIndex = selectedIndex <= 0 ? 0 : selectedIndex - 1;
                args.Handled = true;
            }
        }

        /// <summary>
        /// The focus handlers repaint because the border color depends on Focused.
        /// </summary>
        protected override void OnGotFocus(EventArgs args) { base.OnGotFocus(args); Invalidate(); }
        protected override void OnLostFocus(EventArgs args) { base.OnLostFocus(args); Invalidate(); }

        protected override void OnPaint(PaintEventArgs args)
        {
            base.OnPaint(args);
            args.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // One pixel is taken off the width and height so the outline stays inside the client
            // area; Math.Max keeps the rectangle at least 1×1.
            var bounds = new System.Drawing.Rectangle(0, 0, Math.Max(1, Width - 1), Math.Max(1, Height - 1));
            using (var path = UiTheme.RoundedPath(bounds, 10))
            using (System.Drawing.Brush fill = new System.Drawing.SolidBrush(UiTheme.SurfaceElevated))
            using (var pen = new System.Drawing.Pen(Focused ? UiTheme.Primary : UiTheme.Border))
            {
                args.Graphics.FillPath(fill, path);
                args.Graphics.DrawPath(pen, path);
            }
            // The text runs from x=14 to Width-36, which leaves room for the chevron centered at
            // Width-20.
            var text = new System.Drawing.Rectangle(14, 0, Math.Max(0, Width - 50), Height);
            TextRenderer.DrawText(args.Graphics, Convert.ToString(SelectedItem), Font, text, ForeColor, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            // The chevron is a V, 8 px wide and 4 px tall, centered vertically.
            int x = Width - 20, y = Height / 2;
            using (var pen = new System.Drawing.Pen(UiTheme.Primary, 1.6f))
            {
                args.Graphics.DrawLine(pen, x - 4, y - 2, x, y + 2);
                args.Graphics.DrawLine(pen, x, y + 2, x + 4, y - 2);
            }
        }

        private void ShowChoices()
        {
            // With no items, no menu opens.
            if (Items.Count == 0) return;
            // Taking focus keeps the highlighted border while the menu is open.
            Focus();
            var menu = new ContextMenuStrip { ShowImageMargin = false, MinimumSize = new System.Drawing.Size(Width, 0) };
            for (int i = 0; i < Items.Count; i++)
            {
                // The loop variable is copied so each click handler captures its own index and not
                // the final value of i.
                int choice = i;
                var entry = new ToolStripMenuItem(Convert.ToString(Items[i])) { Checked = i == selectedIndex, AutoSize = false, Width = Math.Max(Width, 160), Height = 34 };
                entry.Click += (_, __) => SelectedIndex = choice;
                menu.Items.Add(entry);
            }
            UiTheme.StyleMenu(menu);
            // A new menu is built on every open, so it is disposed when it closes; the control
            // then repaints.
            menu.Closed += (_, __) => { menu.Dispose(); Invalidate(); };
            // The menu opens 4 px below the control's bottom edge, aligned with its left edge.
            menu.Show(this, new System.Drawing.Point(0, Height + 4));
        }

        /// <summary>
        /// Items can only be appended or read; the collection cannot remove or replace them.
        /// </summary>
        public sealed class ChoiceItemCollection
        {
            private readonly CyberChoiceControl owner;
            private readonly List<object> values = new List<object>();
            internal ChoiceItemCollection(CyberChoiceControl ownerControl) { owner = ownerControl; }
            public int Count { get { return values.Count; } }
            public object this[int index] { get { return values[index]; } }
            public void AddRange(object[] items)
            {
                if (items == null) return;
                values.AddRange(items);
                owner.Invalidate();
            }
            public int IndexOf(object item) { return values.IndexOf(item); }
        }
    }
}
