using System.Windows.Forms;
using LanShareAssistant.UI.Theme;

namespace LanShareAssistant.UI.Wizard
{
    /// <summary>Wizard step 4: one row per account with its access level for all new shares.</summary>
    public sealed class PermissionStepControl : UserControl
    {
        public PermissionStepControl()
        {
            Dock = DockStyle.Fill;
            BackColor = UiTheme.Surface;
            Matrix = new DataGridView();
            Matrix.Dock = DockStyle.Fill;
            Matrix.BackgroundColor = UiTheme.Surface;
            Matrix.BorderStyle = BorderStyle.None;
            Matrix.RowHeadersVisible = false;
            Matrix.AllowUserToAddRows = false;
            Matrix.AllowUserToDeleteRows = false;
            Matrix.AccessibleName = "账号权限";
            Matrix.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "账号", ReadOnly = true, AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
            Matrix.Columns.Add(new DataGridViewComboBoxColumn { HeaderText = "权限", Width = 160, Items = { "只读", "读写", "禁止访问" } });
            Controls.Add(Matrix);
        }

        public DataGridView Matrix { get; private set; }
    }
}
