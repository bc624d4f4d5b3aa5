/*
 * Builds the wizard page where the user collects the folder or drive paths to share as a
 * de-duplicated list. Typed paths, the folder browser and the partition dialog all feed
 * AddTargetPaths. That method trims and normalizes each path, skips blanks and duplicates, clears
 * the text box, and raises ValueChanged once when anything was added. Removing the selected entry
 * also raises ValueChanged, and the remove button is enabled only while a row is selected.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using LanShareAssistant.UI.Theme;

namespace LanShareAssistant.UI.Wizard
{
    public sealed class TargetStepControl : UserControl
    {
        /// <summary>
        /// The text box for a typed path; AddTargetPaths clears it on every call.
        /// </summary>
        private readonly TextBox path = new TextBox();
        /// <summary>
        /// Holds the accepted paths as strings; TargetPaths and the duplicate check cast its items
        /// back to string.
        /// </summary>
        private readonly ListBox targets = new ListBox();

        public TargetStepControl()
        {
            Dock = DockStyle.Fill;
            TableLayoutPanel panel = new TableLayoutPanel();
            panel.Dock = DockStyle.Fill;
            panel.ColumnCount = 1;
            // The four rows are, in order: the title at 48 px, the add line at 40 px, the batch
            // buttons at 48 px, and the target list filling the rest. Children added without a
            // cell land in that order.
            panel.RowCount = 4;
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            Controls.Add(panel);

            Label title = new Label();
            title.Text = "共享目标";
            title.Dock = DockStyle.Top;
            title.Height = 42;
            title.Font = UiTheme.Font(11, FontStyle.Bold);
            panel.Controls.Add(title);

            TableLayoutPanel addLine = new TableLayoutPanel();
            addLine.Dock = DockStyle.Fill;
            addLine.ColumnCount = 2;
            addLine.RowCount = 1;
            addLine.Margin = Padding.Empty;
            addLine.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            addLine.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The text box stretches while the add button keeps a fixed 100 px column.
            addLine.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
            path.Dock = DockStyle.Fill;
            path.AccessibleName = "待添加的共享目标路径";
            ThemeButton add = new ThemeButton();
            add.Text = "添加";
            add.AccessibleName = "添加路径";
            add.Dock = DockStyle.Fill;
            add.Height = 34;
            CyberIcons.Assign(add, CyberIconKind.Add, UiTheme.Primary);
            addLine.Controls.Add(UiTheme.Input(path), 0, 0);
            addLine.Controls.Add(add, 1, 0);
            panel.Controls.Add(addLine);

            FlowLayoutPanel batchActions = new FlowLayoutPanel();
            batchActions.Dock = DockStyle.Fill;
            batchActions.FlowDirection = FlowDirection.LeftToRight;
            batchActions.WrapContents = false;
            batchActions.Margin = Padding.Empty;
            batchActions.Padding = new Padding(0, 6, 0, 4);
            AddFoldersButton = new ThemeButton();
            AddFoldersButton.Text = "添加文件夹…";
            AddFoldersButton.Width = 142;
            AddFoldersButton.Height = 38;
            AddPartitionsButton = new ThemeButton();
            AddPartitionsButton.Text = "批量添加磁盘分区…";
            AddPartitionsButton.AutoSize = false;
            AddPartitionsButton.Width = 200;
            AddPartitionsButton.Height = 38;
            ThemeButton remove = new ThemeButton();
            remove.Text = "移除选中项";
            remove.Width = 132;
            remove.Tag = "danger";
            remove.Height = 36;
            // The button starts disabled because nothing is selected yet; the SelectedIndexChanged
            // handler below toggles it.
            remove.Enabled = false;
            CyberIcons.Assign(AddFoldersButton, CyberIconKind.Folder, UiTheme.Primary);
            CyberIcons.Assign(AddPartitionsButton, CyberIconKind.Drive, UiTheme.Primary);
            CyberIcons.Assign(remove, CyberIconKind.Remove, UiTheme.Error);
            batchActions.Controls.Add(AddFoldersButton);
            batchActions.Controls.Add(AddPartitionsButton);
            batchActions.Controls.Add(remove);
            panel.Controls.Add(batchActions);
            targets.Dock = DockStyle.Fill;
            targets.BackColor = UiTheme.SurfaceHover;
            targets.Font = UiTheme.Font(10F, FontStyle.Regular);
            targets.HorizontalScrollbar = true;
            targets.AccessibleName = "已选择的共享目标";
            targets.SelectedIndexChanged += delegate
            {
                remove.Enabled = targets.SelectedIndex >= 0;
            };
            panel.Controls.Add(targets);

            add.Click += delegate
            {
                AddTargetPath(path.Text);
            };
            path.KeyDown += delegate(object sender, KeyEventArgs args)
            {
                // Only Return adds the typed path, and suppressing the key press stops the text
                // box from handling the Enter key itself.
                if (args.KeyCode != Keys.Return)
                {
                    return;
                }
                AddTargetPath(path.Text);
                args.SuppressKeyPress = true;
            };
            AddFoldersButton.Click += delegate
            {
                using (FolderBrowserDialog dialog = new FolderBrowserDialog())
                {
                    dialog.Description = "选择要共享的文件夹；确定后可继续添加其他文件夹";
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                    {
                        AddTargetPath(dialog.SelectedPath);
                    }
                }
            };
            AddPartitionsButton.Click += delegate
            {
                // The dialog receives a copy of the current targets, and its selections still pass
                // through the duplicate check when added.
                using (PartitionSelectionDialog dialog = new PartitionSelectionDialog(TargetPaths))
                {
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                    {
                        AddTargetPaths(dialog.SelectedPaths);
                    }
                }
            };
            remove.Click += delegate
            {
                // SelectedIndex is -1 when no row is selected, in which case nothing is removed
                // and no event is raised.
                int index = targets.SelectedIndex;
                if (index < 0)
                {
                    return;
                }
                targets.Items.RemoveAt(index);
                RaiseValueChanged();
            };
        }

        public Button AddFoldersButton { get; private set; }
        public Button AddPartitionsButton { get; private set; }
        public event EventHandler ValueChanged;

        public IList<string> TargetPaths
        {
            // Returns a new list on each read, so changing that list does not change the control.
            get { return targets.Items.Cast<string>().ToList(); }
        }

        public void AddTargetPath(string value)
        {
            AddTargetPaths(new[] { value });
        }

        /// <summary>
        /// Returns how many paths were actually added; a null sequence counts as empty and returns
        /// 0.
        /// </summary>
        public int AddTargetPaths(IEnumerable<string> values)
        {
            int added = 0;
            foreach (string value in values ?? new string[0])
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    continue;
                }
                string candidate = value.Trim();
                try
                {
                    // Resolves relative input against the process's current directory. If the text
                    // cannot be resolved, for example because of invalid characters, the trimmed
                    // text is kept as is.
                    candidate = System.IO.Path.GetFullPath(candidate);
                }
                catch (Exception)
                {
                }
                // The comparison ignores case and trailing backslashes, so with C:\Data\ listed,
                // c:\data is skipped. Because it reads the live items, a repeat within the same
                // batch is skipped too.
                if (targets.Items.Cast<string>().Any(delegate(string item)
                {
                    string left = item.TrimEnd('\\');
                    string right = candidate.TrimEnd('\\');
                    return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
                }))
                {
                    continue;
                }
                targets.Items.Add(candidate);
                added++;
            }
            // This runs even when nothing was added, including on calls from the folder and
            // partition dialogs.
            path.Clear();
            // ValueChanged fires at most once per batch, and not at all when every value was blank
            // or a duplicate.
            if (added > 0)
            {
                RaiseValueChanged();
            }
            return added;
        }

        private void RaiseValueChanged()
        {
            // Copying the delegate to a local keeps a concurrent unsubscribe from nulling it
            // between the check and the call.
            EventHandler handler = ValueChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
