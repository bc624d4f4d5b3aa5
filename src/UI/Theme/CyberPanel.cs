using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LanShareAssistant.UI.Theme
{
    /// <summary>
    /// A surface with rounded corners and an optional hairline border.
    /// </summary>
    public sealed class CyberPanel : Panel
    {
        private int cornerRadius = 12;
        private bool showBorder = true;

        public CyberPanel()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = UiTheme.Surface;
        }

        public int CornerRadius { get { return cornerRadius; } set { cornerRadius = value; Invalidate(); } }
        public bool ShowBorder { get { return showBorder; } set { showBorder = value; Invalidate(); } }

        protected override void OnPaintBackground(PaintEventArgs args)
        {
            args.Graphics.Clear(Parent == null ? UiTheme.Canvas : Parent.BackColor);
            args.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath path = UiTheme.RoundedPath(new Rectangle(0, 0, Width - 1, Height - 1), cornerRadius))
            using (Brush fill = new SolidBrush(BackColor))
            {
                args.Graphics.FillPath(fill, path);
                if (showBorder)
                    using (Pen border = new Pen(UiTheme.Border)) args.Graphics.DrawPath(border, path);
            }
        }
    }
}
