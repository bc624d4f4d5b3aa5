/*
 * A Windows Forms button that draws itself completely. The mouse, focus and enabled overrides set
 * two flags and invalidate, so OnPaint repaints. OnPaint picks a fill from the enabled, pressed
 * and hovered state. It also reads a role from the Tag text ("tab:", "nav:", "ghost", "danger")
 * and from whether BackColor equals the theme's primary or selection colour. It then draws a
 * rounded shape, an optional icon and a single-line label. GetPreferredSize reserves room for the
 * label and the icon.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LanShareAssistant.UI.Theme
{
    public sealed class ThemeButton : Button
    {
        private bool hovered;
        /// <summary>
        /// Only a left-button press counts. Leaving the control clears it, so dragging off the
        /// button drops the pressed look.
        /// </summary>
        private bool pressed;
        public CyberIconKind? IconKind { get; set; }
        public ThemeButton()
        {
            // With these styles OnPaint does all the drawing, and double buffering avoids flicker
            // on the frequent invalidations.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            BackColor = UiTheme.Surface; ForeColor = UiTheme.Text; Height = 38; Padding = new Padding(12, 0, 12, 0); Cursor = Cursors.Hand;
        }
        public override Size GetPreferredSize(Size proposedSize)
        {
            var size = TextRenderer.MeasureText(Text, Font);
            // Example: a label 60 wide with an icon gives 60 + 26 + 24 = 110, unless
            // MinimumSize.Width is larger. The height is never below 38.
            int iconWidth = IconKind.HasValue || Image != null ? 26 : 0;
            return new Size(Math.Max(MinimumSize.Width, size.Width + iconWidth + 24), Math.Max(38, size.Height + 16));
        }
        protected override void OnMouseEnter(EventArgs e) { hovered = true; base.OnMouseEnter(e); Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { hovered = false; pressed = false; base.OnMouseLeave(e); Invalidate(); }
        protected override void OnMouseDown(MouseEventArgs e) { pressed = e.Button == MouseButtons.Left; base.OnMouseDown(e); Invalidate(); }
        protected override void OnMouseUp(MouseEventArgs e) { pressed = false; base.OnMouseUp(e); Invalidate(); }
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            // Clearing to the parent's colour makes the corners outside the rounded path blend
            // with the parent.
            g.Clear(Parent == null ? UiTheme.Canvas : Parent.BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // A null Tag becomes an empty string, so no role prefix or token matches.
            string token = Convert.ToString(Tag);
            bool primary = BackColor == UiTheme.Primary;
            bool tab = token.StartsWith("tab:", StringComparison.Ordinal);
            bool nav = token.StartsWith("nav:", StringComparison.Ordinal);
            bool transparent = token == "ghost" || token == "danger";
            bool selected = BackColor == UiTheme.Selection;
            Color fill = BackColor;
            // Precedence is disabled, then pressed, then hovered; a primary button darkens for
            // both pressed and hovered.
            if (!Enabled) fill = UiTheme.SurfaceHover;
            else if (pressed) fill = primary ? UiTheme.PrimaryPressed : UiTheme.Selection;
            else if (hovered) fill = primary ? UiTheme.PrimaryPressed : UiTheme.SurfaceHover;
            // Ghost, danger and tab buttons show the parent colour at rest, so a fill appears only
            // while hovered or pressed.
            if (transparent || tab)
            {
                if (!hovered && !pressed)
                    fill = Parent == null ? UiTheme.Canvas : Parent.BackColor;
            }
            Color text = Enabled ? ForeColor : UiTheme.Muted;
            // The shape is inset one pixel so the antialiased edge stays inside the client area.
            // Math.Max keeps the size at least 1 on tiny controls.
            var rect = new Rectangle(1, 1, Math.Max(1, Width - 3), Math.Max(1, Height - 3));
            // At 144 DPI the scale is 1.5, so the corner radius is 12 and the focus radius 9.
            float scale = g.DpiX / 96F;
            using (var path = UiTheme.RoundedPath(rect, (int)(8 * scale)))
            using (var brush = new SolidBrush(fill))
            {
                g.FillPath(brush, path);
                // Only plain surface buttons get an outline; role and selected buttons rely on
                // their fill alone.
                if (!primary && !nav && !tab && !transparent && !selected)
                    using (var pen = new Pen(UiTheme.Border)) g.DrawPath(pen, path);
            }
            // A selected tab gets an underline 2 × scale thick, inset 14 × scale from each side.
            if (tab && selected)
                using (var line = new Pen(UiTheme.Primary, 2 * scale))
                    g.DrawLine(line, 14 * scale, Height - 2, Width - 14 * scale, Height - 2);
            if (Focused && ShowFocusCues)
                using (var focus = UiTheme.RoundedPath(Rectangle.Inflate(rect, -3, -3), (int)(6 * scale)))
                using (var focusPen = new Pen(primary ? Color.White : UiTheme.Primary)) { focusPen.DashStyle = DashStyle.Dot; g.DrawPath(focusPen, focus); }
            int icon = IconKind.HasValue || Image != null ? (int)(18 * scale) : 0;
            int gap = icon > 0 ? (int)(8 * scale) : 0;
            // Center the icon, gap and measured label together so they read as one action target.
            var textSize = TextRenderer.MeasureText(g, Text, Font, Size.Empty,
                TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            int horizontalBleed = nav ? 14 : 10;
            int availableWidth = Width - horizontalBleed * 2;
            int contentWidth = Math.Min(availableWidth, textSize.Width + icon + gap);
            // Example: Width 200, not nav, margin 10, text 100, icon 18 and gap 8 give content 126
            // and left = max(10, 37) = 37. Nav or left-aligned buttons instead start at the left
            // padding, at least 14 × scale.
            int left = nav || TextAlign == ContentAlignment.MiddleLeft ? Math.Max(Padding.Left, (int)(14 * scale)) : Math.Max(horizontalBleed, (Width - contentWidth) / 2);
            if (IconKind.HasValue) CyberIcons.Draw(g, IconKind.Value, new RectangleF(left, (Height - icon) / 2F, icon, icon), text);
            else if (Image != null) g.DrawImage(Image, new Rectangle(left, (Height - icon) / 2, icon, icon));
            // The label starts after the icon and gap and stops at the side margin. Longer text is
            // cut with an ellipsis.
            var textBounds = new Rectangle(left + icon + gap, 0, Math.Max(0, Width - left - icon - gap - horizontalBleed), Height);
            TextRenderer.DrawText(g, Text, Font, textBounds, text, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }
}
