/*
 * Share management page: a row of action buttons sits above a page switcher holding lists of
 * shares, live connections, open files and per-account permissions. Button clicks and the child
 * lists' requests are re-raised as this control's own argument-less events. Handlers then read
 * SelectedShareId, SelectedSession or SelectedFile to find the target. Apply rebuilds every list
 * from an AppState and a RuntimeSnapshot and tries to keep the current share, session and file
 * selections.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using LanShareAssistant.Domain;
using LanShareAssistant.UI.Theme;

namespace LanShareAssistant.UI.Shares
{
    public sealed class ShareDetailControl : UserControl
    {
        public event EventHandler RemoveRequested, ConnectionGuideRequested, EditPermissionsRequested, RepairRequested, DisconnectRequested, CloseFileRequested;
        public SessionState SelectedSession => connections.SelectedSession;
        public OpenFileState SelectedFile => files.SelectedFile;
        /// <summary>
        /// Guid.Empty stands for no selection. The four share actions are enabled only while this
        /// differs from it.
        /// </summary>
        public Guid SelectedShareId => shares.SelectedItems.Count == 0 || shares.SelectedItems[0].Tag == null ? Guid.Empty : (Guid)shares.SelectedItems[0].Tag;
        private readonly ListView shares = new CyberListView { EmptyTitle = "让文件开始共享", EmptyDescription = "点击右上角“创建共享”，添加文件夹、磁盘分区或挂载卷。", EmptyIcon = CyberIconKind.Shares };
        private readonly ConnectionListControl connections = new ConnectionListControl();
        private readonly OpenFileListControl files = new OpenFileListControl();
        private readonly ListView permissions = new CyberListView();
        public ShareDetailControl()
        {
            Dock = DockStyle.Fill; BackColor = UiTheme.Canvas;
            var actions = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 56, FlowDirection = FlowDirection.LeftToRight, Padding = new Padding(0, 2, 0, 12), BackColor = UiTheme.Canvas };
            var guide = UiTheme.PrimaryButton("连接方法"); guide.AutoSize = false; guide.Width = 110;
            var permissionsButton = new ThemeButton { Text = "调整权限", Width = 110 };
            var repair = new ThemeButton { Text = "检查/修复", Width = 110 };
            var remove = new ThemeButton { Text = "撤销共享", Width = 110, Tag = "danger" };
            CyberIcons.Assign(guide, CyberIconKind.Connection, UiTheme.Navigation);
            CyberIcons.Assign(permissionsButton, CyberIconKind.Permissions, UiTheme.Primary);
            CyberIcons.Assign(repair, CyberIconKind.Repair, UiTheme.Primary);
            CyberIcons.Assign(remove, CyberIconKind.Remove, UiTheme.Error);
            guide.Click += (_, _) => ConnectionGuideRequested?.Invoke(this, EventArgs.Empty);
            permissionsButton.Click += (_, _) => EditPermissionsRequested?.Invoke(this, EventArgs.Empty);
            repair.Click += (_, _) => RepairRequested?.Invoke(this, EventArgs.Empty);
            remove.Click += (_, _) => RemoveRequested?.Invoke(this, EventArgs.Empty);
            actions.Controls.Add(guide); actions.Controls.Add(permissionsButton); actions.Controls.Add(repair); actions.Controls.Add(remove);
            // The share actions start disabled and then follow the share selection through
            // SelectedIndexChanged below.
            guide.Enabled = permissionsButton.Enabled = repair.Enabled = remove.Enabled = false;
            shares.SelectedIndexChanged += (_, _) => { bool enabled = SelectedShareId != Guid.Empty; guide.Enabled = permissionsButton.Enabled = repair.Enabled = remove.Enabled = enabled; };
            shares.Dock = DockStyle.Fill; shares.View = View.Details; shares.FullRowSelect = true;
            shares.Columns.Add("共享名", 170); shares.Columns.Add("本机目录", 320); shares.Columns.Add("账号权限", 190); shares.Columns.Add("介质", 100);
            var sections = new CyberPageSwitcher();
            sections.AddPage("共享概况", shares);
            sections.AddPage("在线连接", connections);
            sections.AddPage("打开文件", files);
            permissions.View = View.Details; permissions.FullRowSelect = true; permissions.Columns.Add("共享", 170); permissions.Columns.Add("账号", 180); permissions.Columns.Add("权限", 100);
            sections.AddPage("授权权限", permissions);
            // The child lists stay private. Subscribers see this control as the sender and query
            // its Selected properties.
            connections.DisconnectRequested += (_, _) => DisconnectRequested?.Invoke(this, EventArgs.Empty);
            files.CloseFileRequested += (_, _) => CloseFileRequested?.Invoke(this, EventArgs.Empty);
            Controls.Add(sections); Controls.Add(actions);
        }
        public void Apply(AppState state, RuntimeSnapshot snapshot)
        {
            // Captured before Clear, because clearing drops the selection and SelectedShareId
            // would then return Guid.Empty.
            var previouslySelected = SelectedShareId;
            shares.Items.Clear();
            foreach (var share in state.Shares)
            {
                // The share's Guid goes into Tag. SelectedShareId unboxes it with a cast, so this
                // Tag must stay a Guid.
                var item = new ListViewItem(share.ShareName); item.Tag = share.ShareId; item.SubItems.Add(share.LastKnownAbsolutePath ?? share.StableTargetPath);
                item.SubItems.Add(share.Assignments.Count + " 个账号"); item.SubItems.Add(share.Volume == null ? "本机磁盘" : "可移动磁盘"); shares.Items.Add(item);
            }
            if (shares.Items.Count > 0)
            {
                // Falls back to the first row when the earlier share is gone or nothing was
                // selected. A non-empty list therefore always ends with a share selected, which
                // enables the action buttons.
                var restored = shares.Items.Cast<ListViewItem>().FirstOrDefault(item => item.Tag != null && (Guid)item.Tag == previouslySelected) ?? shares.Items[0];
                restored.Selected = true; restored.Focused = true;
            }
            permissions.Items.Clear();
            foreach (var share in state.Shares) foreach (var assignment in share.Assignments)
            {
                // Finds the account by exact, case-sensitive SID equality. With no match, the row
                // shows an unknown-account label.
                ManagedAccount account = null; foreach (var candidate in state.Accounts) if (candidate.Sid == assignment.AccountSid) { account = candidate; break; }
                // Any access level other than ReadWrite is shown as read-only.
                var item = new ListViewItem(share.ShareName); item.SubItems.Add(account == null ? "未知账号" : account.UserName); item.SubItems.Add(assignment.Access == AccessLevel.ReadWrite ? "读写" : "只读"); permissions.Items.Add(item);
            }
            // Session and file ids are captured before clearing because the rebuilt rows hold the
            // new snapshot objects. The old selection is re-found by id, not by reference.
            var selectedSession = SelectedSession?.SessionId;
            connections.Items.Clear();
            foreach (var session in snapshot.Sessions)
            {
                var item = new ListViewItem(session.ClientName ?? session.ClientAddress); item.Tag = session; item.SubItems.Add(session.UserName ?? string.Empty);
                // Duration is truncated to whole minutes, so 2 minutes 59 seconds shows as 2.
                // Setting Selected after Add reselects the row whose SessionId equals the captured
                // id.
                item.SubItems.Add(((int)session.ConnectedDuration.TotalMinutes) + " 分钟"); connections.Items.Add(item); item.Selected = session.SessionId == selectedSession;
            }
            var selectedFile = SelectedFile?.FileId;
            files.Items.Clear();
            foreach (var file in snapshot.OpenFiles)
            {
                // Shows the share-relative path when present, else the full path. The earlier file
                // is reselected by FileId, the same way as sessions.
                var item = new ListViewItem(file.ShareRelativePath ?? file.Path); item.Tag = file; item.SubItems.Add(file.UserName ?? string.Empty); item.SubItems.Add(file.LockCount.ToString()); files.Items.Add(item); item.Selected = file.FileId == selectedFile;
            }
        }
        /// <summary>
        /// Returns plain text with CRLF breaks: a UNC path by host name, another by IP, then the
        /// caller's preformatted account lines and usage tips. For example, share Docs on host PC1
        /// gives \\PC1\Docs. Inputs are concatenated without escaping.
        /// </summary>
        public static string BuildConnectionGuide(string share, string host, string ip, string accountLines)
        {
            return "共享名称：" + share + "\r\n推荐地址：\\\\" + host + "\\" + share + "\r\n备用地址：\\\\" + ip + "\\" + share + "\r\n可用账号（任选其一）：\r\n" + accountLines + "\r\n\r\n打开文件资源管理器，把地址粘贴到地址栏。\r\n需要长期使用时：此电脑 → 映射网络驱动器。\r\n如提示同一服务器存在其他凭据，请先断开原连接后重试。";
        }
    }
}
