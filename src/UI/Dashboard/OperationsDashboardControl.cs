/*
 * Shows the operations view and keeps it current from two feeds: Apply rebuilds the row of metric
 * cards from a dashboard snapshot, while ApplyRuntime refills the session, open-file and per-share
 * traffic lists and the status line from a runtime snapshot plus the app's share list. Before each
 * refill the selected session and file are remembered by id and reselected afterwards, so a
 * periodic refresh keeps the user's choice. Traffic rows come from per-share trend buffers that
 * live across refreshes and supply both current and peak rates. Disconnect and close-file requests
 * from the two lists are re-raised with this control as sender, and handlers then read
 * SelectedSession or SelectedFile to find the target.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using LanShareAssistant.Application.Monitoring;
using LanShareAssistant.Domain;
using LanShareAssistant.UI.Shares;
using LanShareAssistant.UI.Theme;

namespace LanShareAssistant.UI.Dashboard
{
    /// <summary>The overview's operations view: metric cards, live sessions, open files and per-share throughput.</summary>
    public sealed class OperationsDashboardControl : UserControl
    {
        private readonly FlowLayoutPanel metrics = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 96, WrapContents = false, BackColor = UiTheme.Canvas };
        private readonly Label status = new Label { Dock = DockStyle.Top, Height = 32, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, ForeColor = UiTheme.Muted };
        private readonly ConnectionListControl sessions = new ConnectionListControl();
        private readonly OpenFileListControl files = new OpenFileListControl();
        private readonly ListView traffic = new CyberListView { EmptyTitle = "暂无传输数据", EmptyDescription = "共享产生读写后，这里会显示每个共享的速度与峰值。", EmptyIcon = CyberIconKind.Shares };
        /// <summary>
        /// One trend buffer per share name, matched ignoring case, so "Docs" and "docs" share a
        /// buffer. Buffers are created on a share's first sample and are not removed here, so they
        /// outlive refreshes, and the peak columns are the maximum over whatever a buffer holds.
        /// </summary>
        private readonly IDictionary<string, TrendBuffer> trends = new Dictionary<string, TrendBuffer>(StringComparer.OrdinalIgnoreCase);
        private readonly Font captionFont = UiTheme.Font(8.5f), valueFont = UiTheme.Font(14f, FontStyle.Bold);

        /// <summary>
        /// Both events carry EventArgs.Empty, so a handler must read SelectedSession or
        /// SelectedFile to learn what to act on.
        /// </summary>
        public event EventHandler DisconnectRequested, CloseFileRequested;

        public OperationsDashboardControl()
        {
            Dock = DockStyle.Fill; BackColor = UiTheme.Canvas;
            // ApplyRuntime fills sub-items in the order name, user, minutes, dialect, signing,
            // encryption, so these three columns must stay last and in this order.
            sessions.Columns.Add("SMB 版本", 90); sessions.Columns.Add("签名", 60); sessions.Columns.Add("加密", 60);
            files.Columns.Add("客户端", 160);
            traffic.View = View.Details; traffic.FullRowSelect = true;
            traffic.Columns.Add("共享", 170); traffic.Columns.Add("读取", 110); traffic.Columns.Add("写入", 110); traffic.Columns.Add("峰值读取", 110); traffic.Columns.Add("峰值写入", 110);
            sessions.DisconnectRequested += (_, __) => { if (DisconnectRequested != null) DisconnectRequested(this, EventArgs.Empty); };
            files.CloseFileRequested += (_, __) => { if (CloseFileRequested != null) CloseFileRequested(this, EventArgs.Empty); };
            CyberPageSwitcher sections = new CyberPageSwitcher();
            sections.AddPage("在线连接", sessions);
            sections.AddPage("打开文件", files);
            sections.AddPage("共享流量", traffic);
            // WinForms docks the control added last first, so metrics takes the very top, status
            // sits under it, and the page switcher fills what is left.
            Controls.Add(sections); Controls.Add(status); Controls.Add(metrics);
            // Shows the loading label until the first Apply delivers a snapshot.
            ShowMetrics(null);
        }

        public SessionState SelectedSession { get { return sessions.SelectedSession; } }
        public OpenFileState SelectedFile { get { return files.SelectedFile; } }

        public void Apply(DashboardViewModel model)
        {
            ShowMetrics(model.Snapshot);
        }

        public void ApplyRuntime(RuntimeSnapshot snapshot, AppState state)
        {
            // The selected id is read before Clear, because clearing drops the selection that
            // SelectedSession reads from.
            string selectedSession = SelectedSession == null ? null : SelectedSession.SessionId;
            sessions.Items.Clear();
            foreach (SessionState session in snapshot.Sessions)
            {
                ListViewItem item = new ListViewItem(session.ClientName ?? session.ClientAddress); item.Tag = session;
                // Minutes are truncated, not rounded: a duration of 125.9 minutes shows as "125
                // 分钟".
                item.SubItems.Add(session.UserName ?? string.Empty); item.SubItems.Add(((int)session.ConnectedDuration.TotalMinutes) + " 分钟");
                item.SubItems.Add(session.Dialect ?? "未知"); item.SubItems.Add(YesNo(session.Signed)); item.SubItems.Add(YesNo(session.Encrypted));
                sessions.Items.Add(item);
                if (selectedSession != null && session.SessionId == selectedSession) item.Selected = true;
            }
            // A nullable id is used so that when nothing was selected, file.FileId == selectedFile
            // is false for every file and no row gets selected.
            ulong? selectedFile = SelectedFile == null ? (ulong?)null : SelectedFile.FileId;
            files.Items.Clear();
            foreach (OpenFileState file in snapshot.OpenFiles)
            {
                ListViewItem item = new ListViewItem(file.ShareRelativePath ?? file.Path); item.Tag = file;
                item.SubItems.Add(file.UserName ?? string.Empty); item.SubItems.Add(file.LockCount.ToString()); item.SubItems.Add(file.ClientName ?? string.Empty);
                files.Items.Add(item);
                if (file.FileId == selectedFile) item.Selected = true;
            }
            traffic.Items.Clear();
            foreach (ManagedShare share in state.Shares)
            {
                // The sample is matched to the share by name ignoring case; if several match, the
                // first one wins.
                SharePerformanceSample sample = snapshot.Performance.FirstOrDefault(item => string.Equals(item.ShareName, share.ShareName, StringComparison.OrdinalIgnoreCase));
                TrendBuffer trend;
                if (!trends.TryGetValue(share.ShareName, out trend))
                {
                    // A share that has no trend yet and no sample in this snapshot gets no row at
                    // all; once a trend exists, its row keeps showing the last stored sample even
                    // when a later snapshot has none.
                    if (sample == null) continue;
                    trends[share.ShareName] = trend = new TrendBuffer(60);
                }
                // A sample is added only when it differs from the last stored one, so applying the
                // same snapshot twice does not count it twice.
                if (sample != null && trend.Samples.LastOrDefault() != sample) trend.Add(sample);
                // Last() cannot meet an empty buffer here, because a buffer is only created when a
                // sample is at hand, and that sample is added just above.
                SharePerformanceSample latest = trend.Samples.Last();
                ListViewItem row = new ListViewItem(share.ShareName);
                row.SubItems.Add(SpeedFormatter.Format(latest.ReadBytesPerSecond)); row.SubItems.Add(SpeedFormatter.Format(latest.WriteBytesPerSecond));
                row.SubItems.Add(SpeedFormatter.Format(trend.Samples.Max(item => item.ReadBytesPerSecond))); row.SubItems.Add(SpeedFormatter.Format(trend.Samples.Max(item => item.WriteBytesPerSecond)));
                traffic.Items.Add(row);
            }
            // The status line turns to the warning colour when the data is stale or any access
            // issue was reported.
            bool warning = snapshot.IsStale || snapshot.AccessIssues.Count > 0;
            // When the data is stale, the stale message replaces the collection time; otherwise
            // the time is shown in local HH:mm:ss.
            string prefix = snapshot.IsStale ? "部分运行数据未能刷新，显示的是上次结果。" : "运行数据已更新 " + snapshot.CollectedAt.ToLocalTime().ToString("HH:mm:ss") + "。";
            // Access issues follow the prefix after two spaces, joined by a full-width semicolon.
            status.Text = prefix + (snapshot.AccessIssues.Count == 0 ? string.Empty : "  " + string.Join("；", snapshot.AccessIssues.ToArray()));
            status.ForeColor = warning ? UiTheme.Warning : UiTheme.Muted;
        }

        private void ShowMetrics(DashboardSnapshot snapshot)
        {
            metrics.SuspendLayout();
            // Old cards are disposed explicitly, because Controls.Clear only removes them. ToArray
            // copies the list first, since disposing a child takes it out of the collection being
            // walked.
            foreach (Control old in metrics.Controls.Cast<Control>().ToArray()) old.Dispose();
            metrics.Controls.Clear();
            if (snapshot == null)
            {
                metrics.Controls.Add(new Label { Text = "正在读取运行状态…", AutoSize = true, Padding = new Padding(4, 12, 0, 0), ForeColor = UiTheme.Muted });
            }
            else
            {
                AddMetric("正常共享", snapshot.HealthyShares.ToString(), UiTheme.Success, 140);
                // The offline count turns to the warning colour only when it is above zero.
                AddMetric("离线共享", snapshot.OfflineShares.ToString(), snapshot.OfflineShares > 0 ? UiTheme.Warning : UiTheme.Text, 140);
                AddMetric("在线连接", snapshot.SessionCount.ToString(), UiTheme.Text, 140);
                AddMetric("打开文件", snapshot.OpenFileCount.ToString(), UiTheme.Text, 140);
                // This card is wider (320) because it holds two rates. When performance counters
                // are unavailable, it shows a muted notice instead of numbers.
                AddMetric("读取 / 写入", snapshot.PerformanceAvailable ? "↓ " + SpeedFormatter.Format(snapshot.ReadBytesPerSecond) + "   ↑ " + SpeedFormatter.Format(snapshot.WriteBytesPerSecond) : "性能计数不可用", snapshot.PerformanceAvailable ? UiTheme.Primary : UiTheme.Muted, 320);
            }
            metrics.ResumeLayout();
        }

        /// <summary>
        /// Builds a fixed 80-pixel-high card with the caption on top and the value below, with a
        /// 16-pixel inset on each side. Both labels share the control's two fonts, so disposing a
        /// card does not dispose a font that later cards still use.
        /// </summary>
        private void AddMetric(string caption, string value, Color color, int width)
        {
            CyberPanel card = new CyberPanel { Size = new Size(width, 80), Margin = new Padding(0, 0, 12, 0), BackColor = UiTheme.Surface, CornerRadius = 12 };
            card.Controls.Add(new Label { Text = caption, Location = new Point(16, 12), Size = new Size(width - 32, 20), ForeColor = UiTheme.Muted, Font = captionFont });
            card.Controls.Add(new Label { Text = value, Location = new Point(16, 36), Size = new Size(width - 32, 32), AutoEllipsis = true, ForeColor = color, Font = valueFont });
            metrics.Controls.Add(card);
        }

        /// <summary>
        /// Maps a tri-state flag to text, with null shown as unknown rather than as "no".
        /// </summary>
        private static string YesNo(bool? value)
        {
            return value == null ? "未知" : value.Value ? "是" : "否";
        }
    }
}
