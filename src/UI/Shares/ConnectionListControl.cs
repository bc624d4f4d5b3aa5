using System;
using System.Windows.Forms;
using LanShareAssistant.Domain;
using LanShareAssistant.UI.Theme;

namespace LanShareAssistant.UI.Shares
{
    /// <summary>Lists live SMB sessions and offers to disconnect the selected one.</summary>
    public sealed class ConnectionListControl : CyberListView
    {
        public event EventHandler DisconnectRequested;
        public SessionState SelectedSession => SelectedItems.Count == 0 ? null : SelectedItems[0].Tag as SessionState;
        public ConnectionListControl()
        {
            EmptyTitle = "暂无在线连接";
            EmptyDescription = "远端设备连接共享后，连接会显示在这里。";
            EmptyIcon = CyberIconKind.Session;
            View = View.Details; FullRowSelect = true; MultiSelect = false;
            Columns.Add("客户端", 200); Columns.Add("账号", 150); Columns.Add("已连接", 90);
            ContextMenuStrip = new ContextMenuStrip();
            var disconnect = ContextMenuStrip.Items.Add("断开所选连接", null, (_, _) => DisconnectRequested?.Invoke(this, EventArgs.Empty));
            disconnect.Image = CyberIcons.Create(CyberIconKind.Session, 16, UiTheme.Error);
            UiTheme.StyleMenu(ContextMenuStrip);
        }
    }
}
