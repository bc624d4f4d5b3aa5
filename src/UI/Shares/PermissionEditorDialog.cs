/*
 * Modal dialog for choosing an access level for each managed account on one share. The constructor
 * builds one grid row per account, pre-selects the level found for that account's SID in the
 * current assignments, and stores the SID in the row Tag. SaveAssignments reads the combo column
 * back and maps each text to an AccessLevel. It closes with OK only when at least one account
 * keeps access. Until a save succeeds, Assignments stays the empty list created in the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using LanShareAssistant.Domain;
using LanShareAssistant.UI.Theme;

namespace LanShareAssistant.UI.Shares
{
    public sealed class PermissionEditorDialog : Form
    {
        public IList<ShareAssignment> Assignments { get; private set; }
        private readonly DataGridView grid = new DataGridView();

        public PermissionEditorDialog(string shareName, IEnumerable<ManagedAccount> accounts, IEnumerable<ShareAssignment> current)
        {
            Text = "调整共享权限 — " + shareName; Width = 620; Height = 460; MinimumSize = new Size(520, 360); StartPosition = FormStartPosition.CenterParent; UiTheme.Apply(this);
            Assignments = new List<ShareAssignment>();
            var help = new Label { Dock = DockStyle.Top, Height = 56, Padding = new Padding(12, 10, 12, 4), Text = "为每个专用账号选择“禁止访问、只读或读写”。保存时会同时更新 SMB 权限和 NTFS/ReFS 权限。" };
            grid.Dock = DockStyle.Fill; grid.AutoGenerateColumns = false; grid.AllowUserToAddRows = false; grid.AllowUserToDeleteRows = false; grid.RowHeadersVisible = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "账号", ReadOnly = true, AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "状态", ReadOnly = true, Width = 90 });
            grid.Columns.Add(new DataGridViewComboBoxColumn { HeaderText = "权限", DataSource = new[] { "禁止访问", "只读", "读写" }, Width = 130 });
            // SIDs are matched case-insensitively. ToDictionary throws if current contains the
            // same SID twice under this comparer.
            var existing = current.ToDictionary(item => item.AccountSid, item => item.Access, StringComparer.OrdinalIgnoreCase);
            foreach (var account in accounts)
            {
                // An account with no current assignment starts at the no-access entry. Every
                // initial value comes from AccessText, so it is always one of the three combo
                // DataSource strings.
                int row = grid.Rows.Add(account.UserName, account.Enabled ? "已启用" : "已停用", AccessText(existing.ContainsKey(account.Sid) ? existing[account.Sid] : AccessLevel.None));
                // SaveAssignments reads the SID back from this Tag, so the row Tag is what ties
                // each grid row to its account.
                grid.Rows[row].Tag = account.Sid;
                if (!account.Enabled) grid.Rows[row].DefaultCellStyle.ForeColor = UiTheme.Muted;
            }
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8), BackColor = UiTheme.Surface };
            var ok = UiTheme.PrimaryButton("保存权限"); var cancel = new ThemeButton { Text = "取消", Width = 92, DialogResult = DialogResult.Cancel };
            CyberIcons.Assign(ok, CyberIconKind.Save, UiTheme.Navigation); CyberIcons.Assign(cancel, CyberIconKind.Exit, UiTheme.Error);
            ok.Click += (_, _) => SaveAssignments();
            buttons.Controls.Add(ok); buttons.Controls.Add(cancel);
            Controls.Add(grid); Controls.Add(help); Controls.Add(buttons);
            AcceptButton = ok; CancelButton = cancel;
        }
        private void SaveAssignments()
        {
            // Commits a combo edit that is still open, so a value the user picked but has not yet
            // committed is read below.
            grid.EndEdit();
            var result = new List<ShareAssignment>();
            foreach (DataGridViewRow row in grid.Rows)
            {
                var access = ParseAccess(Convert.ToString(row.Cells[2].Value));
                // Rows left at no access are omitted. The result therefore lists only accounts
                // that keep some access to the share.
                if (access != AccessLevel.None) result.Add(new ShareAssignment { AccountSid = Convert.ToString(row.Tag), Access = access });
            }
            // With every row at no access, the dialog warns the user and stays open with
            // Assignments unchanged.
            if (result.Count == 0)
            {
                MessageBox.Show(this, "至少需要保留一个可访问账号。若要停止共享，请使用“撤销共享”。", "没有可访问账号", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // This is the only place Assignments is replaced. Cancelling keeps the empty list.
            Assignments = result; DialogResult = DialogResult.OK; Close();
        }
        /// <summary>
        /// AccessText and ParseAccess must use the same strings as the combo DataSource. Any
        /// unrecognised text, including null, parses back as None.
        /// </summary>
        private static string AccessText(AccessLevel access) => access == AccessLevel.ReadOnly ? "只读" : access == AccessLevel.ReadWrite ? "读写" : "禁止访问";
        private static AccessLevel ParseAccess(string value) => value == "只读" ? AccessLevel.ReadOnly : value == "读写" ? AccessLevel.ReadWrite : AccessLevel.None;
    }
}
