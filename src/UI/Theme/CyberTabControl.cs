/*
 * Lets the base tab control handle paint and print messages, then fills the strip to the right of
 * the last tab header with the hover surface color. Tabs and page content are left as the base
 * drew them.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace LanShareAssistant.UI.Theme
{
    /// <summary>
    /// WinForms leaves an unpainted rectangle after the final flat tab. Cover that
    /// unoccupied strip only; tabs, selection and the content block remain unchanged.
    /// </summary>
    public sealed class CyberTabControl : TabControl
    {
        private const int PaintMessage = 0x000F;
        private const int PrintMessage = 0x0317;
        private const int PrintClientMessage = 0x0318;

        public CyberTabControl()
        {
            Appearance = TabAppearance.FlatButtons;
            DrawMode = TabDrawMode.OwnerDrawFixed;
            SizeMode = TabSizeMode.Fixed;
        }

        protected override void WndProc(ref Message message)
        {
            // The base handles the message first, so this fill is drawn over its output.
            base.WndProc(ref message);
            if ((message.Msg != PaintMessage && message.Msg != PrintMessage && message.Msg != PrintClientMessage) ||
                TabCount == 0 || IsDisposed)
            {
                return;
            }

            Rectangle lastTab = GetTabRect(TabCount - 1);
            // When the tabs reach the right edge, there is no strip to cover.
            if (lastTab.Right >= ClientSize.Width) return;

            // A paint message draws through a new Graphics for the control. Print messages carry
            // the target device context in WParam, and a zero value means there is nothing to draw
            // on.
            Graphics graphics = message.Msg == PaintMessage
                ? CreateGraphics()
                : message.WParam == IntPtr.Zero ? null : Graphics.FromHdc(message.WParam);
            if (graphics == null) return;
            using (graphics)
            using (var brush = new System.Drawing.SolidBrush(UiTheme.SurfaceHover))
            {
                // The fill height is the larger of the tab's bottom + 2 and the item height + 2,
                // so it covers the whole header row.
                graphics.FillRectangle(brush, new System.Drawing.Rectangle(lastTab.Right, 0, ClientSize.Width - lastTab.Right, Math.Max(lastTab.Bottom + 2, ItemSize.Height + 2)));
            }
        }
    }
}
