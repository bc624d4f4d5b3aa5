/*
 * A checkbox that paints itself: a rounded box filled when checked, a drawn tick, its text to the
 * right and a focus rectangle, with a preferred size that matches this layout.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LanShareAssistant.UI.Theme;

public sealed class CyberCheckBox : CheckBox
{
    public CyberCheckBox()
    {
        FlatStyle = FlatStyle.Flat;
        UseVisualStyleBackColor = false;
        Cursor = Cursors.Hand;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
            ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }

    public override Size GetPreferredSize(Size proposedSize)
    {
        Size text = TextRenderer.MeasureText(Text ?? String.Empty, Font, Size.Empty, TextFormatFlags.NoPadding);
        // 32 pixels cover the box and the gap before the text, which starts at x 24; the height is
        // the text height plus 4, at least 20.
        return new Size(text.Width + 32, Math.Max(20, text.Height + 4));
    }

    protected override void OnPaint(PaintEventArgs args)
    {
        // Clearing to the parent's colour, or Canvas when there is no parent, hides the corners
        // outside the rounded box.
        Color back = Parent == null ? UiTheme.Canvas : Parent.BackColor;
        args.Graphics.Clear(back);
        args.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Centres the 15-pixel box vertically: a control 24 high gives a top of (24 - 16) / 2 = 4,
        // never less than 1.
        Rectangle box = new Rectangle(1, Math.Max(1, (Height - 16) / 2), 15, 15);
        using (GraphicsPath path = UiTheme.RoundedPath(box, 4))
        using (Brush fill = new SolidBrush(Checked ? UiTheme.Primary : UiTheme.SurfaceElevated))
        using (Pen border = new Pen(Checked ? UiTheme.Primary : UiTheme.Muted))
        {
            args.Graphics.FillPath(fill, path);
            args.Graphics.DrawPath(border, path);
        }
        if (Checked)
        {
            using (Pen mark = new Pen(UiTheme.Navigation, 1.8f))
            {
                mark.StartCap = LineCap.Round;
                mark.EndCap = LineCap.Round;
                // The tick points are placed relative to the box; with the box at (1, 4) they are
                // (5, 12), (8, 15) and (13, 9).
                args.Graphics.DrawLines(mark, new Point[] {
                    new Point(box.Left + 4, box.Top + 8), new Point(box.Left + 7, box.Top + 11), new Point(box.Left + 12, box.Top + 5)
                });
            }
        }
        Rectangle textBounds = new Rectangle(24, 0, Math.Max(0, Width - 24), Height);
        TextRenderer.DrawText(args.Graphics, Text, Font, textBounds, Enabled ? UiTheme.Text : UiTheme.Muted,
            TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        if (Focused && ShowFocusCues)
        {
            ControlPaint.DrawFocusRectangle(args.Graphics, textBounds, UiTheme.Primary, back);
        }
    }
}
