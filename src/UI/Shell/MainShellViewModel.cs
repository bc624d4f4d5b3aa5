/*
 * ShellStatus carries share counts and snapshot freshness, and Apply turns it into the summary
 * line, status text and status kind that MainForm.ApplyShellStatus reads; until Apply runs, those
 * properties keep their defaults.
 */
namespace LanShareAssistant.UI.Shell;

using LanShareAssistant.UI.Theme;

public sealed class ShellStatus
{
    public int HealthyShares { get; set; }
    public int OfflineShares { get; set; }
    public int ErrorShares { get; set; }
    public bool IsSnapshotStale { get; set; }
    public string LastUpdatedText { get; set; }
}

public sealed class MainShellViewModel
{
    public string ShareSummary { get; private set; }
    public string UpdateStatus { get; private set; }
    public StatusKind UpdateStatusKind { get; private set; }

    public void Apply(ShellStatus status)
    {
        ShareSummary = "正常 " + status.HealthyShares + " · 离线 " + status.OfflineShares + " · 异常 " + status.ErrorShares;
        UpdateStatus = status.IsSnapshotStale ? "数据可能已过期 · " + status.LastUpdatedText : "已更新 · " + status.LastUpdatedText;
        // A stale snapshot is marked Degraded, while fresh data stays Neutral, which MainForm
        // draws in the muted colour.
        UpdateStatusKind = status.IsSnapshotStale ? StatusKind.Degraded : StatusKind.Neutral;
    }
}
