/*
 * Builds the main window as two columns: a fixed-width NavigationRail on the left, and a workspace
 * holding a top bar, a page header, a content panel and a bottom status line. Rail navigation goes
 * to ShowPage, which swaps the control in content. Pages can arrive through RegisterPage after
 * ShowPage has already stored a placeholder, and the shared pages dictionary and currentPage let
 * that late page replace it on screen. Clicks leave the form only as the two events, and status
 * text comes in through ApplyShellStatus and SetUpdateStatus.
 */
namespace LanShareAssistant.UI.Shell;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using LanShareAssistant.UI.Theme;

public sealed class MainForm : Form
{
    private readonly Panel content = new Panel();
    private readonly Label pageTitle;
    private readonly Label pageDescription;
    private readonly Label updateStatus;
    private readonly Label breadcrumb;
    private readonly Button updateButton;
    private readonly Button createButton;
    /// <summary>
    /// Key of the page last passed to ShowPage; RegisterPage checks it to decide whether a newly
    /// registered page goes on screen at once.
    /// </summary>
    private string currentPage = "overview";
    /// <summary>
    /// Holds registered pages and also the placeholder labels ShowPage creates, so HasPage is true
    /// for a key that was only shown, not registered.
    /// </summary>
    private readonly Dictionary<string, Control> pages = new Dictionary<string, Control>();

    public event EventHandler CreateShareRequested;
    public event EventHandler CheckForUpdatesRequested;

    public MainForm()
    {
        Text = "局域网共享助手";
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(960, 640);
        ClientSize = new Size(1200, 780);
        AutoScaleMode = AutoScaleMode.Dpi;
        UiTheme.Apply(this);
        // Runs when the window is first displayed, once its position and screen are known, so
        // FitToWorkingArea can clamp it to that screen.
        Shown += delegate { FitToWorkingArea(this); };

        TableLayoutPanel root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            BackColor = UiTheme.Canvas
        };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 208));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        Controls.Add(root);

        NavigationRail rail = new NavigationRail();
        rail.Navigate += delegate(object sender, NavigationEventArgs args) { ShowPage(args.Key, args.Title); };
        root.Controls.Add(rail, 0, 0);

        Panel workspace = new Panel
        {
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            BackColor = UiTheme.Canvas
        };
        root.Controls.Add(workspace, 1, 0);

        Panel top = new Panel
        {
            Dock = DockStyle.Top,
            Height = 56,
            BackColor = UiTheme.Canvas
        };
        breadcrumb = new Label
        {
            Text = "工作空间  /  总览",
            Location = new Point(32, 16),
            Size = new Size(340, 26),
            ForeColor = UiTheme.Muted,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = UiTheme.Font(8.5f, FontStyle.Regular)
        };
        updateButton = new ThemeButton
        {
            Text = "检查更新",
            Tag = "ghost",
            Size = new Size(124, 36),
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
            AccessibleName = "检查软件更新",
            ForeColor = UiTheme.Muted
        };
        CyberIcons.Assign(updateButton, CyberIconKind.Download, UiTheme.Muted);
        updateButton.Click += delegate {
            EventHandler handler = CheckForUpdatesRequested;
            if (handler != null) handler(this, EventArgs.Empty);
        };
        top.Controls.Add(breadcrumb);
        top.Controls.Add(updateButton);
        // Keeps the update button 24 pixels from the right edge; with a bar 1000 wide it sits at x
        // = 1000 - 124 - 24 = 852.
        top.Resize += delegate { updateButton.Location = new Point(top.Width - updateButton.Width - 24, 10); };

        Panel page = new Panel { Dock = DockStyle.Fill, Padding = new Padding(32, 6, 32, 20), BackColor = UiTheme.Canvas };
        Panel header = new Panel { Dock = DockStyle.Top, Height = 96, BackColor = UiTheme.Canvas };
        pageTitle = new Label
        {
            Text = "总览",
            AutoSize = true,
            Location = new Point(0, 0),
            ForeColor = UiTheme.Text,
            Font = UiTheme.Font(23f, FontStyle.Bold)
        };
        pageDescription = new Label
        {
            Text = "共享、连接与访问状态，一目了然。",
            Location = new Point(1, 47),
            Size = new Size(520, 26),
            ForeColor = UiTheme.Muted,
            Font = UiTheme.Font(9f, FontStyle.Regular),
            AutoEllipsis = true
        };
        Button create = UiTheme.PrimaryButton("创建共享");
        createButton = create;
        create.AutoSize = false;
        create.Size = new Size(136, 42);
        create.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        CyberIcons.Assign(create, CyberIconKind.Add, Color.White);
        create.Click += delegate { EventHandler handler = CreateShareRequested; if (handler != null) handler(this, EventArgs.Empty); };
        header.Controls.Add(pageTitle);
        header.Controls.Add(pageDescription);
        header.Controls.Add(create);
        // Pins the create button right and ends the description 20 pixels before it, never
        // narrower than 100: a 1000-wide header gives button left 864 and description width 844.
        header.Resize += delegate { create.Location = new Point(header.Width - create.Width, 10); pageDescription.Width = Math.Max(100, create.Left - 20); };
        content.Dock = DockStyle.Fill;
        content.BackColor = UiTheme.Canvas;
        // Docking lays out the last-added control first, so adding content before header lets the
        // Top header take its 96 pixels and content fill the rest; the workspace below uses the
        // same order.
        page.Controls.Add(content);
        page.Controls.Add(header);
        updateStatus = new Label
        {
            Text = "正在读取运行状态…",
            Dock = DockStyle.Bottom,
            Height = 30,
            Padding = new Padding(32, 0, 24, 0),
            ForeColor = UiTheme.Muted,
            TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = true,
            Font = UiTheme.Font(8f, FontStyle.Regular)
        };
        workspace.Controls.Add(page);
        workspace.Controls.Add(updateStatus);
        workspace.Controls.Add(top);

        // No page is registered yet, so this shows the overview placeholder label until
        // RegisterPage supplies the real page.
        ShowPage("overview", "总览");
    }

    public void ApplyShellStatus(MainShellViewModel model)
    {
        updateStatus.Text = model.UpdateStatus + "    ·    " + model.ShareSummary;
        updateStatus.ForeColor = model.UpdateStatusKind == StatusKind.Neutral ? UiTheme.Muted : StatusPalette.ColorFor(model.UpdateStatusKind);
    }

    public void SetUpdateStatus(string text, StatusKind kind, bool attention)
    {
        updateButton.Text = text;
        // The attention flag drives colour, background and Tag together, and the icon is
        // reassigned afterwards so it takes the new text colour.
        updateButton.ForeColor = attention ? UiTheme.Primary : UiTheme.Muted;
        updateButton.BackColor = attention ? UiTheme.Selection : UiTheme.Canvas;
        updateButton.Tag = attention ? "update" : "ghost";
        CyberIcons.Assign(updateButton, CyberIconKind.Download, updateButton.ForeColor);
    }

    public void RegisterPage(string key, Control page)
    {
        page.Dock = DockStyle.Fill;
        UiTheme.ApplyTo(page);
        Control old;
        // Replacing a different control disposes the old one, including a placeholder from
        // ShowPage; registering the same instance again leaves it alive.
        if (pages.TryGetValue(key, out old) && !ReferenceEquals(old, page))
        {
            old.Dispose();
        }
        pages[key] = page;
        if (key == currentPage)
        {
            content.Controls.Clear();
            content.Controls.Add(page);
        }
    }

    public bool HasPage(string key)
    {
        return pages.ContainsKey(key);
    }

    private void ShowPage(string key, string title)
    {
        currentPage = key;
        pageTitle.Text = title;
        createButton.Visible = key == "overview" || key == "shares";
        breadcrumb.Text = "工作空间  /  " + title;
        // Known keys get their own description; any other key, including settings, falls through
        // to the final text.
        pageDescription.Text = key == "overview" ? "共享、连接与访问状态，一目了然。" : key == "shares" ? "集中管理共享目录，让文件有序流转。" : key == "accounts" ? "为每位协作者分配独立账号和访问权限。" : key == "logs" ? "查看共享操作与运行记录。" : "按照你的习惯，调整运行方式。";
        content.Controls.Clear();
        Control page;
        // A key with no registered page gets a placeholder label, stored so a later RegisterPage
        // can dispose and replace it.
        if (!pages.TryGetValue(key, out page))
        {
            page = new Label
            {
                Text = "正在准备工作空间…",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = UiTheme.Muted
            };
            pages[key] = page;
        }
        content.Controls.Add(page);
    }

    private static void FitToWorkingArea(Form form)
    {
        Rectangle area = Screen.FromControl(form).WorkingArea;
        // Each size is capped at the working area minus 24 but never below MinimumSize, and never
        // grown: with an area of 1366 by 728 and a form of 1216 by 819, the width stays 1216 and
        // the height becomes 704.
        int width = Math.Min(form.Width, Math.Max(form.MinimumSize.Width, area.Width - 24));
        int height = Math.Min(form.Height, Math.Max(form.MinimumSize.Height, area.Height - 24));
        // The position is clamped into the area, with the left and top edges winning when the
        // window cannot fit: a top of -45 becomes max(0, min(-45, 728 - 704)) = 0.
        form.Bounds = new Rectangle(
            Math.Max(area.Left, Math.Min(form.Left, area.Right - width)),
            Math.Max(area.Top, Math.Min(form.Top, area.Bottom - height)),
            width,
            height);
    }
}
