/*
 * Builds the settings page as titled card sections stacked top-down and exposes the chosen values
 * through properties. Each user change raises a plain event whose handler reads those properties
 * back. ApplyPreferences and SetStartupState set the controls from outside under an applying flag,
 * so loading saved values does not echo back as change events.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using LanShareAssistant.UI.Theme;
using LanShareAssistant.UI.Tray;

namespace LanShareAssistant.UI.Settings
{
    /// <summary>The settings page: refresh interval, close behaviour, start at logon, capability report and diagnostics export.</summary>
    public sealed class LogsSettingsControl : UserControl
    {
        /// <summary>
        /// The index of each choice in the interval list equals the index here, and
        /// RefreshIntervalMilliseconds depends on that.
        /// </summary>
        private static readonly int[] IntervalSeconds = { 2, 5, 10 };
        private readonly CyberChoiceControl interval = new CyberChoiceControl();
        private readonly CyberChoiceControl closeBehavior = new CyberChoiceControl();
        private readonly CheckBox startup = new CyberCheckBox { Text = "登录 Windows 时启动", Height = 32 };
        private readonly Label startupStatus = new Label { AutoSize = true, Padding = new Padding(24, 2, 0, 6), ForeColor = UiTheme.Muted };
        private readonly Label capabilities = new Label { AutoSize = true, Padding = new Padding(0, 0, 0, 8), ForeColor = UiTheme.Muted };
        /// <summary>
        /// Set while values are being pushed in from outside, so that Raise swallows the change
        /// events this causes.
        /// </summary>
        private bool applying;

        public event EventHandler RefreshIntervalChanged, CloseBehaviorChanged, StartupChanged, ExportDiagnosticRequested;

        public LogsSettingsControl()
        {
            Dock = DockStyle.Fill; BackColor = UiTheme.Canvas; AutoScroll = true;
            interval.Items.AddRange(IntervalSeconds.Select(seconds => (object)(seconds + " 秒")).ToArray());
            closeBehavior.Items.AddRange(new object[] { "最小化到托盘", "退出程序" });
            interval.SelectedIndexChanged += (_, __) => Raise(RefreshIntervalChanged);
            closeBehavior.SelectedIndexChanged += (_, __) => Raise(CloseBehaviorChanged);
            startup.CheckedChanged += (_, __) => Raise(StartupChanged);
            Button export = new ThemeButton { Text = "导出诊断包…", Location = new Point(0, 6), Width = 160 };
            CyberIcons.Assign(export, CyberIconKind.Export, UiTheme.Primary);
            export.Click += (_, __) => Raise(ExportDiagnosticRequested);
            Panel exportRow = new Panel { Height = 50 };
            exportRow.Controls.Add(export);
            // Sections appear in the order they are added, because each one is brought to the
            // front after being docked to the top and so lands below the earlier ones.
            AddSection("常规", Field("刷新间隔", interval), Field("关闭窗口时", closeBehavior));
            AddSection("启动", startup, startupStatus);
            AddSection("系统能力与诊断", capabilities, exportRow);
            // Starts at 2 seconds and close-to-tray without raising any event.
            ApplyPreferences(2000, true);
        }

        /// <summary>
        /// This relies on a selection being present, which the constructor ensures; an index of -1
        /// would throw here.
        /// </summary>
        public int RefreshIntervalMilliseconds { get { return IntervalSeconds[interval.SelectedIndex] * 1000; } }
        /// <summary>
        /// The item index is cast straight to CloseBehavior, so the item order must match the enum
        /// values that ApplyPreferences casts back.
        /// </summary>
        public bool CloseToTray { get { return (CloseBehavior)closeBehavior.SelectedIndex == CloseBehavior.MinimizeToTray; } }
        public bool StartupEnabled { get { return startup.Checked; } }

        public void ApplyPreferences(int milliseconds, bool closeToTray)
        {
            // This picks the nearest offered interval, keeping the earlier one on a tie. For 7000
            // ms the distances are 5000, 2000 and 3000, so 5 s is chosen. For 7500 ms, 5 s and 10
            // s are both 2500 away, and the strict < keeps 5 s.
            int nearest = 0;
            for (int i = 1; i < IntervalSeconds.Length; i++)
            {
                if (Math.Abs(IntervalSeconds[i] * 1000 - milliseconds) < Math.Abs(IntervalSeconds[nearest] * 1000 - milliseconds)) nearest = i;
            }
            applying = true;
            interval.SelectedIndex = nearest;
            closeBehavior.SelectedIndex = (int)(closeToTray ? CloseBehavior.MinimizeToTray : CloseBehavior.ExitApplication);
            applying = false;
        }

        public void SetCapabilities(string message, bool canCreate)
        {
            capabilities.Text = message;
            capabilities.ForeColor = canCreate ? UiTheme.Success : UiTheme.Warning;
        }

        /// <summary>
        /// Sets the check box to the real startup state without raising StartupChanged, then shows
        /// the message in the warning or muted colour.
        /// </summary>
        public void SetStartupState(bool enabled, string message, bool warning)
        {
            applying = true;
            startup.Checked = enabled;
            applying = false;
            startupStatus.Text = message;
            startupStatus.ForeColor = warning ? UiTheme.Warning : UiTheme.Muted;
        }

        private void Raise(EventHandler handler)
        {
            if (!applying && handler != null) handler(this, EventArgs.Empty);
        }

        private void AddSection(string title, params Control[] rows)
        {
            CyberPanel section = new CyberPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(24, 16, 24, 16), CornerRadius = 14 };
            // The title label is put ahead of the rows. Each row is docked to the top and brought
            // to the front, so the rows stack below the title in the given order.
            foreach (Control row in new Control[] { new Label { Text = title, Height = 36, ForeColor = UiTheme.Text, Font = UiTheme.Font(11f, FontStyle.Bold) } }.Concat(rows))
            {
                row.Dock = DockStyle.Top;
                section.Controls.Add(row);
                row.BringToFront();
            }
            Controls.Add(section); section.BringToFront();
            // A 16-pixel spacer follows each section, so there is also one after the last.
            Panel gap = new Panel { Dock = DockStyle.Top, Height = 16 };
            Controls.Add(gap); gap.BringToFront();
        }

        private static Control Field(string caption, Control choice)
        {
            // The caption is added after the choice, and WinForms docks the control added last
            // first, so the caption takes the left 140 pixels and the 220-pixel choice sits to its
            // right.
            Panel row = new Panel { Height = 48, Padding = new Padding(0, 4, 0, 4) };
            choice.Dock = DockStyle.Left; choice.Width = 220;
            row.Controls.Add(choice);
            row.Controls.Add(new Label { Text = caption, Dock = DockStyle.Left, Width = 140, TextAlign = ContentAlignment.MiddleLeft, ForeColor = UiTheme.Muted });
            return row;
        }
    }
}
