/*
 * Draws the left navigation column: a header with logo and titles, a top-down list of page buttons
 * and a footer. Add creates each button and records it and its icon under the page key. A click
 * highlights that button through Select and raises Navigate with the key and label, which MainForm
 * turns into ShowPage. Select recolours every button and reassigns its icon in the new colour, so
 * both dictionaries must stay keyed alike. The constructor preselects overview without raising
 * Navigate.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using LanShareAssistant.UI.Theme;

namespace LanShareAssistant.UI.Shell;

public sealed class NavigationRail : UserControl
{
    public event EventHandler<NavigationEventArgs> Navigate;

    private readonly IDictionary<string, Button> buttons = new System.Collections.Generic.Dictionary<string, Button>();
    private readonly IDictionary<string, CyberIconKind> icons = new System.Collections.Generic.Dictionary<string, CyberIconKind>();

    public NavigationRail()
    {
        // ResizeRedraw matters because OnPaint draws the right border at Width - 1; without it a
        // resize could leave the old line behind.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
        Dock = DockStyle.Fill;
        Margin = Padding.Empty;
        BackColor = UiTheme.Navigation;
        Padding = new Padding(16, 22, 16, 20);
        Panel header = new Panel { Dock = DockStyle.Top, Height = 108, BackColor = UiTheme.Navigation };
        CyberPanel logo = new CyberPanel
        {
            Location = new Point(4, 0),
            Size = new Size(36, 36),
            BackColor = UiTheme.Primary,
            CornerRadius = 10
        };
        logo.Controls.Add(new CyberIconView { Kind = CyberIconKind.Shares, IconColor = Color.White, Location = new Point(8, 8), Size = new Size(20, 20) });
        header.Controls.Add(logo);
        header.Controls.Add(new Label { Text = "共享助手", Location = new Point(50, 1), AutoSize = true, ForeColor = UiTheme.Text, Font = UiTheme.Font(13f, FontStyle.Bold) });
        header.Controls.Add(new Label { Text = "局域网文件协作", Location = new Point(50, 25), AutoSize = true, ForeColor = UiTheme.Muted, Font = UiTheme.Font(8f, FontStyle.Regular) });
        header.Controls.Add(new Label { Text = "工作空间", Location = new Point(12, 80), AutoSize = true, ForeColor = UiTheme.Muted, Font = UiTheme.Font(8f, FontStyle.Regular) });
        FlowLayoutPanel flow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            BackColor = UiTheme.Navigation,
            Margin = Padding.Empty
        };
        Add(flow, CyberIconKind.Overview, "总览", "overview");
        Add(flow, CyberIconKind.Shares, "共享资源", "shares");
        Add(flow, CyberIconKind.Accounts, "专用账号", "accounts");
        Add(flow, CyberIconKind.Logs, "事件日志", "logs");
        Add(flow, CyberIconKind.Settings, "设置", "settings");
        Panel foot = new Panel { Dock = DockStyle.Bottom, Height = 76, BackColor = UiTheme.Navigation };
        foot.Controls.Add(new Label { Text = "Windows 原生共享", Location = new Point(12, 14), AutoSize = true, ForeColor = UiTheme.NavigationText, Font = UiTheme.Font(8.5f, FontStyle.Regular) });
        foot.Controls.Add(new Label { Text = "本机运行  ·  v0.7.1", Location = new Point(12, 39), AutoSize = true, ForeColor = UiTheme.Muted, Font = UiTheme.Font(8f, FontStyle.Regular) });
        // Draws a separator along the footer's top edge, inset 12 pixels at each end.
        foot.Paint += delegate(object sender, PaintEventArgs e) {
            using (Pen border = new Pen(UiTheme.Border)) { e.Graphics.DrawLine(border, 12, 0, foot.Width - 12, 0); }
        };
        // flow is added before foot and header so that, with docking laid out from the last-added
        // control, the Top and Bottom panels take their space first and flow fills the middle.
        Controls.Add(flow);
        Controls.Add(foot);
        Controls.Add(header);
        Select("overview");
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using (Pen border = new Pen(UiTheme.Border))
        {
            // Width - 1 is the rightmost visible pixel column; drawing at Width would fall outside
            // the control.
            e.Graphics.DrawLine(border, Width - 1, 0, Width - 1, Height);
        }
    }

    private void Add(FlowLayoutPanel flow, CyberIconKind icon, string text, string key)
    {
        Button button = new ThemeButton
        {
            Text = text,
            Tag = "nav:" + key,
            Width = 176,
            Height = 44,
            Margin = new Padding(0, 0, 0, 8),
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = UiTheme.NavigationText,
            BackColor = UiTheme.Navigation,
            AccessibleName = text,
            Padding = new Padding(14, 0, 10, 0)
        };
        CyberIcons.Assign(button, icon, UiTheme.NavigationText);
        // The closure captures this call's key and text, so each button reports its own page; the
        // highlight is updated before listeners run.
        button.Click += delegate {
            Select(key);
            EventHandler<NavigationEventArgs> handler = Navigate;
            if (handler != null) handler(this, new NavigationEventArgs(key, text));
        };
        buttons[key] = button;
        icons[key] = icon;
        flow.Controls.Add(button);
    }

    private void Select(string key)
    {
        foreach (KeyValuePair<string, Button> item in buttons)
        {
            bool active = item.Key == key;
            item.Value.BackColor = active ? UiTheme.Selection : UiTheme.Navigation;
            item.Value.ForeColor = active ? UiTheme.Primary : UiTheme.NavigationText;
            // icons has an entry for every key in buttons because Add writes both together.
            CyberIcons.Assign(item.Value, icons[item.Key], item.Value.ForeColor);
        }
    }
}

public sealed class NavigationEventArgs : EventArgs
{
    public string Key { get; private set; }
    public string Title { get; private set; }
    public NavigationEventArgs(string key, string title) { Key = key; Title = title; }
}
