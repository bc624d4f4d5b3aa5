/*
 * Shows a row of tab buttons above a content surface, both inside a rounded host panel. Each
 * AddPage adds one button and one hidden, fill-docked page. SelectPage shows the chosen page and
 * recolors every button to mark it. The first page added is selected automatically.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace LanShareAssistant.UI.Theme
{
    /// <summary>
    /// Presents one content page at a time, selected through a row of tab buttons.
    /// </summary>
    public sealed class CyberPageSwitcher : UserControl
    {
        private readonly FlowLayoutPanel header;
        private readonly CyberPanel surface;
        private readonly IList<PageEntry> pages = new List<PageEntry>();
        /// <summary>
        /// The value stays -1 until the first page is added.
        /// </summary>
        private int selectedIndex = -1;

        public CyberPageSwitcher()
        {
            Dock = DockStyle.Fill; BackColor = UiTheme.Canvas;
            header = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 48, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Padding = Padding.Empty, BackColor = UiTheme.Surface };
            surface = new CyberPanel { Dock = DockStyle.Fill, BackColor = UiTheme.Surface, CornerRadius = 0, Padding = new Padding(0, 6, 0, 0) };
            var host = new CyberPanel { Dock = DockStyle.Fill, CornerRadius = 14, Padding = new Padding(16, 6, 16, 16) };
            // The header is added after the surface, so its Top docking is laid out first and the
            // Fill surface takes the remaining space below it.
            host.Controls.Add(surface); host.Controls.Add(header); Controls.Add(host);
        }

        public void AddPage(string title, Control content)
        {
            if (content == null) throw new ArgumentNullException("content");
            // pageIndex equals the page's position in pages, and the click handler captures it.
            int pageIndex = pages.Count;
            var button = new ThemeButton { Text = title, Tag = "tab:page-" + pageIndex, Width = 108, Height = 44, Margin = new Padding(0, 0, 4, 0), BackColor = UiTheme.Surface, ForeColor = UiTheme.Muted };
            button.Click += (_, __) => SelectPage(pageIndex);
            content.Dock = DockStyle.Fill; content.Visible = false; surface.Controls.Add(content);
            header.Controls.Add(button);
            pages.Add(new PageEntry { Button = button, Content = content });
            // Only the first page triggers automatic selection; later pages stay hidden until they
            // are chosen.
            if (selectedIndex < 0) SelectPage(0);
        }

        public void SelectPage(int index)
        {
            // An out-of-range index is ignored and the current page stays shown.
            if (index < 0 || index >= pages.Count) return;
            selectedIndex = index;
            for (int i = 0; i < pages.Count; i++)
            {
                bool selected = i == selectedIndex;
                PageEntry entry = pages[i];
                entry.Content.Visible = selected;
                // BringToFront puts the shown page above its hidden siblings on the surface.
                if (selected) entry.Content.BringToFront();
                entry.Button.BackColor = selected ? UiTheme.Selection : UiTheme.Surface;
                entry.Button.ForeColor = selected ? UiTheme.Primary : UiTheme.Muted;
            }
        }

        private sealed class PageEntry
        {
            public Button Button { get; set; }
            public Control Content { get; set; }
        }
    }
}
