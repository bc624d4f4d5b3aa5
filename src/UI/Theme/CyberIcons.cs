/*
 * Draws a fixed set of line icons defined on a 24-unit grid, either onto any Graphics or into a
 * new bitmap. Draw centers and scales that grid uniformly into the target bounds, prepares a
 * round-capped pen and a brush in the given color, and DrawCore chooses the shapes by kind. Create
 * renders into a bitmap with a 1-pixel margin. Assign places such a bitmap on a button and records
 * it in a weak table keyed by button. A later Assign then disposes the earlier bitmap, and
 * disposing the button disposes the last one.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace LanShareAssistant.UI.Theme
{
    public static class CyberIcons
    {
        /// <summary>
        /// Weak keys mean the table does not keep a button alive, and its entry disappears once the
        /// button is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<Button, ButtonIconHolder> ButtonIcons = new ConditionalWeakTable<Button, ButtonIconHolder>();

        public static Bitmap Create(CyberIconKind kind, int size, Color color)
        {
            // Sizes are raised to at least 12 px; for example, a request for 8 gives a 12×12
            // bitmap.
            int safeSize = Math.Max(12, size);
            var bitmap = new Bitmap(safeSize, safeSize, PixelFormat.Format32bppPArgb);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                graphics.CompositingQuality = CompositingQuality.HighQuality;
                // The drawing is inset by 1 px on every side so antialiased strokes at the edges
                // are not clipped; an 18 px bitmap gets a 16-unit area, a scale of 16/24.
                Draw(graphics, kind, new RectangleF(1f, 1f, safeSize - 2f, safeSize - 2f), color);
            }
            return bitmap;
        }

        public static void Assign(Button button, CyberIconKind kind, Color color)
        {
            if (button == null) return;
            var themed = button as ThemeButton;
            // Only ThemeButton instances also record the kind; other buttons just receive the
            // bitmap.
            if (themed != null) themed.IconKind = kind;

            var icon = Create(kind, 18, color);
            ButtonIconHolder holder;
            // A button that already has an entry reuses its holder, which disposes the previous
            // bitmap before storing the new one.
            if (ButtonIcons.TryGetValue(button, out holder))
            {
                holder.Replace(icon);
            }
            else
            {
                holder = new ButtonIconHolder(icon);
                ButtonIcons.Add(button, holder);
                // The Disposed handler is attached only on the first assignment, so repeated calls
                // do not stack handlers; it disposes whatever bitmap the holder has at that moment
                // and removes the entry.
                button.Disposed += (_, __) =>
                {
                    holder.Dispose();
                    ButtonIcons.Remove(button);
                };
            }

            button.Image = icon;
            button.ImageAlign = ContentAlignment.MiddleLeft;
            button.TextImageRelation = TextImageRelation.ImageBeforeText;
            // Left padding is raised to at least 6 px, and the other sides are kept as they were.
            button.Padding = new Padding(Math.Max(6, button.Padding.Left), button.Padding.Top, button.Padding.Right, button.Padding.Bottom);
        }

        public static void Draw(Graphics graphics, CyberIconKind kind, RectangleF bounds, Color color)
        {
            // A null Graphics or empty bounds draws nothing.
            if (graphics == null || bounds.Width <= 0 || bounds.Height <= 0) return;
            // Save and Restore keep the translate and scale below from affecting the caller's
            // Graphics.
            var state = graphics.Save();
            // Scaling by the smaller side keeps the icon square. For bounds of 48×30 at (0,0), the
            // scale is 1.25, the drawn size is 30, offsetX is 9 and offsetY is 0.
            float scale = Math.Min(bounds.Width, bounds.Height) / 24f;
            float offsetX = bounds.X + (bounds.Width - (24f * scale)) / 2f;
            float offsetY = bounds.Y + (bounds.Height - (24f * scale)) / 2f;
            graphics.TranslateTransform(offsetX, offsetY);
            // The pen width of 1.9 is in grid units, so stroke thickness grows and shrinks with
            // the icon.
            graphics.ScaleTransform(scale, scale);
            using (var pen = new Pen(color, 1.9f))
            using (Brush brush = new SolidBrush(color))
            {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                pen.LineJoin = LineJoin.Round;
                DrawCore(graphics, kind, pen, brush);
            }
            graphics.Restore(state);
        }

        /// <summary>
        /// Every coordinate here is on the 24×24 grid set up by Draw; kinds not listed draw
        /// nothing.
        /// </summary>
        private static void DrawCore(Graphics graphics, CyberIconKind kind, Pen pen, Brush brush)
        {
            switch (kind)
            {
                case CyberIconKind.Add:
                    graphics.DrawEllipse(pen, 3, 3, 18, 18);
                    graphics.DrawLine(pen, 12, 7, 12, 17);
                    graphics.DrawLine(pen, 7, 12, 17, 12);
                    break;
                case CyberIconKind.Overview:
                    graphics.DrawRectangle(pen, 3, 3, 7, 7);
                    graphics.DrawRectangle(pen, 14, 3, 7, 5);
                    graphics.DrawRectangle(pen, 3, 14, 7, 7);
                    graphics.DrawRectangle(pen, 14, 12, 7, 9);
                    break;
                case CyberIconKind.Shares:
                    // Shares reuses the folder outline and adds two filled dots joined by a line
                    // beneath it.
                    using (var folder = FolderPath()) graphics.DrawPath(pen, folder);
                    graphics.FillEllipse(brush, 5, 17, 3, 3);
                    graphics.FillEllipse(brush, 16, 17, 3, 3);
                    graphics.DrawLine(pen, 8f, 18.5f, 16f, 18.5f);
                    break;
                case CyberIconKind.Accounts:
                    graphics.DrawEllipse(pen, 8, 3, 8, 8);
                    graphics.DrawArc(pen, 5, 11, 14, 10, 195, 150);
                    graphics.DrawEllipse(pen, 2.5f, 7f, 5f, 5f);
                    graphics.DrawArc(pen, 1, 13, 7, 6, 190, 110);
                    break;
                case CyberIconKind.Logs:
                    // Three rows at y = 6, 12 and 18, each a small dot followed by a line.
                    for (int i = 0; i < 3; i++)
                    {
                        float y = 6 + i * 6;
                        graphics.FillEllipse(brush, 3f, y - 1f, 2f, 2f);
                        graphics.DrawLine(pen, 8f, y, 21f, y);
                    }
                    break;
                case CyberIconKind.Settings:
                    graphics.DrawEllipse(pen, 8, 8, 8, 8);
                    graphics.DrawEllipse(pen, 10.5f, 10.5f, 3f, 3f);
                    // Eight spokes, one every 45 degrees, running from radius 5 to radius 8 around
                    // the center (12,12).
                    for (int i = 0; i < 8; i++)
                    {
                        double angle = i * Math.PI / 4.0;
                        graphics.DrawLine(pen, 12f + (float)Math.Cos(angle) * 5f, 12f + (float)Math.Sin(angle) * 5f, 12f + (float)Math.Cos(angle) * 8f, 12f + (float)Math.Sin(angle) * 8f);
                    }
                    break;
                case CyberIconKind.Connection:
                // Connection and Session share two circles joined by a line; Connection also adds
                // an arrowhead pointing right at (14, 11.5).
                case CyberIconKind.Session:
                    graphics.DrawEllipse(pen, 2.5f, 8.5f, 6f, 6f);
                    graphics.DrawEllipse(pen, 15.5f, 8.5f, 6f, 6f);
                    graphics.DrawLine(pen, 8.5f, 11.5f, 15.5f, 11.5f);
                    if (kind == CyberIconKind.Connection) { graphics.DrawLine(pen, 11f, 8.5f, 14f, 11.5f); graphics.DrawLine(pen, 11f, 14.5f, 14f, 11.5f); }
                    break;
                case CyberIconKind.Permissions:
                    using (var shield = ShieldPath()) graphics.DrawPath(pen, shield);
                    graphics.DrawLine(pen, 8, 12, 11, 15);
                    graphics.DrawLine(pen, 11, 15, 17, 9);
                    break;
                case CyberIconKind.Repair:
                // Repair and Restore share a 285-degree arc with an arrowhead at the upper right;
                // Repair adds a diagonal stroke ending in a small circle.
                case CyberIconKind.Restore:
                    graphics.DrawArc(pen, 4, 4, 16, 16, 35, 285);
                    graphics.DrawLine(pen, 18.5f, 4.5f, 19.5f, 9.5f);
                    graphics.DrawLine(pen, 18.5f, 4.5f, 14f, 5.5f);
                    if (kind == CyberIconKind.Repair) { graphics.DrawLine(pen, 8, 16, 16, 8); graphics.DrawEllipse(pen, 6.5f, 15f, 3f, 3f); }
                    break;
                case CyberIconKind.Remove:
                    graphics.DrawRectangle(pen, 6, 7, 12, 13);
                    graphics.DrawLine(pen, 4, 7, 20, 7); graphics.DrawLine(pen, 9, 4, 15, 4); graphics.DrawLine(pen, 10, 10, 10, 17); graphics.DrawLine(pen, 14, 10, 14, 17);
                    break;
                case CyberIconKind.ResetPassword:
                    graphics.DrawEllipse(pen, 3, 7, 8, 8); graphics.DrawLine(pen, 10.5f, 11f, 20f, 11f); graphics.DrawLine(pen, 16, 11, 16, 15); graphics.DrawLine(pen, 19, 11, 19, 14);
                    break;
                case CyberIconKind.Power:
                    // The arc starts at -45 degrees and sweeps 270 degrees clockwise, which leaves
                    // a gap at the top; the vertical line passes through that gap.
                    graphics.DrawArc(pen, 4, 4, 16, 16, -45, 270); graphics.DrawLine(pen, 12f, 2.5f, 12f, 11f);
                    break;
                case CyberIconKind.Folder:
                    using (var folder = FolderPath()) graphics.DrawPath(pen, folder);
                    break;
                case CyberIconKind.Drive:
                    graphics.DrawRectangle(pen, 3, 5, 18, 14); graphics.DrawLine(pen, 3, 14, 21, 14); graphics.FillEllipse(brush, 16.5f, 16f, 2f, 2f);
                    break;
                case CyberIconKind.File:
                    graphics.DrawRectangle(pen, 5, 3, 13, 18); graphics.DrawLine(pen, 12, 3, 18, 9); graphics.DrawLine(pen, 12, 3, 12, 9); graphics.DrawLine(pen, 12, 9, 18, 9);
                    break;
                case CyberIconKind.Offline:
                    graphics.DrawRectangle(pen, 3, 5, 18, 14); graphics.DrawLine(pen, 3, 14, 21, 14); graphics.DrawLine(pen, 4, 3, 20, 21);
                    break;
                case CyberIconKind.Exit:
                    graphics.DrawRectangle(pen, 3, 4, 10, 16); graphics.DrawLine(pen, 9, 12, 21, 12); graphics.DrawLine(pen, 17, 8, 21, 12); graphics.DrawLine(pen, 17, 16, 21, 12);
                    break;
                case CyberIconKind.Next:
                    graphics.DrawLine(pen, 4, 12, 20, 12); graphics.DrawLine(pen, 15, 7, 20, 12); graphics.DrawLine(pen, 15, 17, 20, 12);
                    break;
                case CyberIconKind.Tray:
                    graphics.DrawRectangle(pen, 3, 6, 18, 13); graphics.DrawLine(pen, 3, 14, 8, 14); graphics.DrawLine(pen, 16, 14, 21, 14); graphics.DrawLine(pen, 12, 3, 12, 14); graphics.DrawLine(pen, 8, 10, 12, 14); graphics.DrawLine(pen, 16, 10, 12, 14);
                    break;
                case CyberIconKind.Save:
                    graphics.DrawRectangle(pen, 3, 3, 18, 18); graphics.DrawRectangle(pen, 7, 3, 10, 6); graphics.DrawRectangle(pen, 7, 14, 10, 7); graphics.DrawLine(pen, 15, 5, 15, 8);
                    break;
                case CyberIconKind.Copy:
                    graphics.DrawRectangle(pen, 7, 7, 13, 14); graphics.DrawLines(pen, new[] { new PointF(4f, 17f), new PointF(3f, 17f), new PointF(3f, 3f), new PointF(16f, 3f), new PointF(16f, 5f) });
                    break;
                case CyberIconKind.Export:
                    graphics.DrawRectangle(pen, 4, 4, 11, 16); graphics.DrawLine(pen, 10, 12, 21, 12); graphics.DrawLine(pen, 17, 8, 21, 12); graphics.DrawLine(pen, 17, 16, 21, 12);
                    break;
                case CyberIconKind.Back:
                    graphics.DrawLine(pen, 20, 12, 4, 12); graphics.DrawLine(pen, 9, 7, 4, 12); graphics.DrawLine(pen, 9, 17, 4, 12);
                    break;
                case CyberIconKind.Download:
                    graphics.DrawLine(pen, 12, 3, 12, 16); graphics.DrawLine(pen, 7, 11, 12, 16); graphics.DrawLine(pen, 17, 11, 12, 16); graphics.DrawLine(pen, 4, 20, 20, 20);
                    break;
            }
        }

        /// <summary>
        /// Each call returns a new path, which the callers dispose through using.
        /// </summary>
        private static GraphicsPath FolderPath()
        {
            var path = new GraphicsPath();
            // The figure is closed by repeating its first point rather than by calling
            // CloseFigure.
            path.AddLines(new[] { new PointF(3f, 7f), new PointF(3f, 20f), new PointF(21f, 20f), new PointF(21f, 8f), new PointF(12f, 8f), new PointF(10f, 5f), new PointF(3f, 5f), new PointF(3f, 7f) });
            return path;
        }

        private static GraphicsPath ShieldPath()
        {
            var path = new GraphicsPath();
            path.AddLines(new[] { new PointF(12f, 2.5f), new PointF(20f, 6f), new PointF(19f, 14f), new PointF(16f, 18f), new PointF(12f, 21f), new PointF(8f, 18f), new PointF(5f, 14f), new PointF(4f, 6f), new PointF(12f, 2.5f) });
            return path;
        }

        /// <summary>
        /// Owns the bitmap currently shown on one button.
        /// </summary>
        private sealed class ButtonIconHolder : IDisposable
        {
            public Image Image { get; private set; }
            public ButtonIconHolder(Image image) { Image = image; }
            public void Replace(Image image) { if (Image != null) Image.Dispose(); Image = image; }
            /// <summary>
            /// Setting Image to null makes a second Dispose do nothing.
            /// </summary>
            public void Dispose() { if (Image != null) Image.Dispose(); Image = null; }
        }
    }
}
