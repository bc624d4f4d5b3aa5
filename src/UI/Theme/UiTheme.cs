using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LanShareAssistant.UI.Theme
{
    /// <summary>
    /// The shared palette and helpers: a light canvas with white surfaces and navigation,
    /// one blue accent for primary actions and selection.
    /// </summary>
    public static class UiTheme
    {
        public static readonly Color Canvas = Color.FromArgb(244, 246, 250);
        public static readonly Color Surface = Color.FromArgb(255, 255, 255);
        public static readonly Color SurfaceHover = Color.FromArgb(238, 242, 247);
        public static readonly Color SurfaceElevated = Color.FromArgb(249, 250, 252);
        public static readonly Color Primary = Color.FromArgb(37, 99, 235);
        public static readonly Color PrimaryPressed = Color.FromArgb(29, 78, 216);
        public static readonly Color Selection = Color.FromArgb(224, 234, 255);
        public static readonly Color Text = Color.FromArgb(31, 41, 55);
        public static readonly Color Muted = Color.FromArgb(107, 114, 128);
        public static readonly Color Border = Color.FromArgb(226, 232, 240);
        public static readonly Color Navigation = Color.FromArgb(255, 255, 255);
        public static readonly Color NavigationText = Color.FromArgb(55, 65, 81);
        public static readonly Color NavigationMuted = Color.FromArgb(156, 163, 175);
        public static readonly Color Success = Color.FromArgb(22, 163, 74);
        public static readonly Color Warning = Color.FromArgb(217, 119, 6);
        public static readonly Color Error = Color.FromArgb(220, 38, 38);
        public static readonly Color Busy = Color.FromArgb(14, 165, 233);

        public static Font Font(float size, FontStyle style = FontStyle.Regular)
        {
            return new Font("Microsoft YaHei UI", size, style);
        }

        public static GraphicsPath RoundedPath(Rectangle bounds, int radius)
        {
            GraphicsPath path = new GraphicsPath();
            int diameter = Math.Min(radius * 2, Math.Min(bounds.Width, bounds.Height));
            if (diameter <= 0)
            {
                path.AddRectangle(bounds);
                return path;
            }
            path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
            path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
            path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            return path;
        }

        public static void Apply(Form form)
        {
            form.BackColor = Canvas;
            ApplyTo(form);
        }

        public static void ApplyTo(Control control)
        {
            control.ForeColor = Text;
            control.Font = Font(9f);
        }

        public static Button PrimaryButton(string text)
        {
            return new ThemeButton { Text = text, BackColor = Primary, ForeColor = Color.White, AutoSize = true };
        }

        public static Control Input(TextBox box)
        {
            CyberPanel host = new CyberPanel { Dock = box.Dock, Height = 36, Padding = new Padding(10, 8, 10, 4), BackColor = SurfaceElevated, CornerRadius = 8 };
            box.BorderStyle = BorderStyle.None;
            box.BackColor = SurfaceElevated;
            box.ForeColor = Text;
            box.Dock = DockStyle.Fill;
            host.Controls.Add(box);
            return host;
        }

        public static void StyleMenu(ContextMenuStrip menu)
        {
            menu.BackColor = Surface;
            menu.ForeColor = Text;
            menu.Font = Font(9f);
        }
    }
}
