/*
 * Shows one vector icon as a control. Setting Kind or IconColor repaints it, and OnPaint hands the
 * full client area to CyberIcons.Draw, which scales the icon to fit.
 */
using System.Drawing;
using System.Windows.Forms;

namespace LanShareAssistant.UI.Theme
{
    public sealed class CyberIconView : Control
    {
        private CyberIconKind kind;
        private Color iconColor;

        public CyberIconView()
        {
            // SupportsTransparentBackColor is required for the Color.Transparent background set
            // just below.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Size = new Size(24, 24);
            BackColor = Color.Transparent;
            iconColor = UiTheme.Primary;
        }

        public CyberIconKind Kind { get { return kind; } set { kind = value; Invalidate(); } }
        public Color IconColor { get { return iconColor; } set { iconColor = value; Invalidate(); } }

        protected override void OnPaint(PaintEventArgs args)
        {
            base.OnPaint(args);
            CyberIcons.Draw(args.Graphics, kind, new RectangleF(0, 0, Width, Height), iconColor);
        }
    }
}
