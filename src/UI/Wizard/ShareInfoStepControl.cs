using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using LanShareAssistant.UI.Theme;

namespace LanShareAssistant.UI.Wizard
{
    /// <summary>One share to create: the target folder or drive and its share name.</summary>
    public sealed class WizardShareTarget
    {
        public string TargetPath { get; set; }
        public string ShareName { get; set; }
    }

    /// <summary>Wizard step 2: an editable share name per target and one common description.</summary>
    public sealed class ShareInfoStepControl : UserControl
    {
        private readonly DataGridView grid = new DataGridView();
        private readonly TextBox description = new TextBox();

        public ShareInfoStepControl()
        {
            Dock = DockStyle.Fill;
            BackColor = UiTheme.Surface;
            grid.Dock = DockStyle.Fill;
            grid.BackgroundColor = UiTheme.Surface;
            grid.BorderStyle = BorderStyle.None;
            grid.RowHeadersVisible = false;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.AccessibleName = "共享名称";
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "目标路径", ReadOnly = true, AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "共享名称", Width = 220 });
            grid.CellValueChanged += delegate { RaiseValueChanged(); };
            Label label = new Label();
            label.Text = "共享说明（可选，应用到全部目标）";
            label.Dock = DockStyle.Bottom;
            label.Height = 38;
            label.Padding = new Padding(0, 14, 0, 0);
            description.Dock = DockStyle.Bottom;
            description.AccessibleName = "共享说明";
            description.TextChanged += delegate { RaiseValueChanged(); };
            // The Fill grid is added before the two bottom-docked controls, so they are laid out
            // first and the grid takes the space that is left.
            Controls.Add(grid);
            Controls.Add(label);
            Controls.Add(UiTheme.Input(description));
        }

        public event EventHandler ValueChanged;

        public string Description
        {
            get { return description.Text.Trim(); }
        }

        public IList<WizardShareTarget> Targets
        {
            get
            {
                return grid.Rows.Cast<DataGridViewRow>().Select(delegate(DataGridViewRow row)
                {
                    // Convert.ToString turns an empty cell (null) into an empty string, so
                    // ShareName is never null. Surrounding spaces are trimmed before validation.
                    return new WizardShareTarget { TargetPath = Convert.ToString(row.Cells[0].Value), ShareName = Convert.ToString(row.Cells[1].Value).Trim() };
                }).ToList();
            }
        }

        /// <summary>
        /// Rebuilds the rows from the new path list but keeps any name already typed for a path
        /// that is still present. Rows for removed paths are dropped.
        /// </summary>
        public void ApplyTargets(IList<string> paths)
        {
            // Paths are matched without regard to case, so "D:\Data" keeps the name typed for
            // "d:\data".
            Dictionary<string, string> names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (DataGridViewRow row in grid.Rows)
            {
                names[Convert.ToString(row.Cells[0].Value)] = Convert.ToString(row.Cells[1].Value);
            }
            grid.Rows.Clear();
            foreach (string path in paths)
            {
                string name;
                grid.Rows.Add(path, names.TryGetValue(path, out name) ? name : ProposeName(path));
            }
        }

        /// <summary>
        /// Proposes a share name from the last path segment. "D:\Data\" gives "Data". For "D:\" the
        /// file name is empty, so "D:" is used and its colon is trimmed, giving "D".
        /// </summary>
        private static string ProposeName(string path)
        {
            string trimmed = path.TrimEnd('\\', '/');
            string name = Path.GetFileName(trimmed);
            return (name.Length == 0 ? trimmed : name).TrimEnd(':');
        }

        private void RaiseValueChanged()
        {
            EventHandler handler = ValueChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
