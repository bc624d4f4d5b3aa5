/*
 * A single-selection, details-mode list of open files whose context menu raises
 * CloseFileRequested. The owning control fills the rows and reads the chosen file back through
 * SelectedFile.
 */
using System;
using System.Windows.Forms;
using LanShareAssistant.Domain;
using LanShareAssistant.UI.Theme;

namespace LanShareAssistant.UI.Shares
{
    public sealed class OpenFileListControl : CyberListView
    {
        public event EventHandler CloseFileRequested;
        /// <summary>
        /// Returns null when no row is selected or when the row's Tag is not an OpenFileState.
        /// </summary>
        public OpenFileState SelectedFile => SelectedItems.Count == 0 ? null : SelectedItems[0].Tag as OpenFileState;
        public OpenFileListControl()
        {
            EmptyTitle = "暂无打开的文件";
            EmptyDescription = "远端设备打开共享文件后，访问记录会显示在这里。";
            View = View.Details; FullRowSelect = true; MultiSelect = false;
            Columns.Add("文件", 280); Columns.Add("账号", 150); Columns.Add("锁", 60);
            ContextMenuStrip = new ContextMenuStrip();
            var close = ContextMenuStrip.Items.Add("强制关闭所选文件", null, (_, _) => CloseFileRequested?.Invoke(this, EventArgs.Empty));
            close.Image = CyberIcons.Create(CyberIconKind.File, 16, UiTheme.Error);
            UiTheme.StyleMenu(ContextMenuStrip);
        }
    }
}
