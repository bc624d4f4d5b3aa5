using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using LanShareAssistant.UI.Theme;

namespace LanShareAssistant.UI.Wizard
{
    /// <summary>Lets the user tick several ready local drives to add as whole-drive share targets.</summary>
    public sealed class PartitionSelectionDialog : Form
    {
        private readonly ListView drives = new CyberListView { EmptyTitle = "没有可添加的磁盘分区", EmptyDescription = "本机就绪的固定磁盘和可移动磁盘都已在目标列表中。", EmptyIcon = CyberIconKind.Drive };

        public PartitionSelectionDialog(IList<string> alreadySelected)
        {
            Text = "批量添加磁盘分区";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(620, 420);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            UiTheme.Apply(this);
            SelectedPaths = new List<string>();
            Label help = new Label { Dock = DockStyle.Top, Height = 44, Padding = new Padding(12, 14, 12, 4), Text = "勾选要整体共享的磁盘分区；已添加的分区不再列出。" };
            drives.Dock = DockStyle.Fill;
            drives.View = View.Details;
            drives.CheckBoxes = true;
            drives.FullRowSelect = true;
            drives.Columns.Add("分区", 140);
            drives.Columns.Add("卷标", 180);
            drives.Columns.Add("格式", 90);
            drives.Columns.Add("容量", 120);
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                try
                {
                    if (!drive.IsReady || (drive.DriveType != DriveType.Fixed && drive.DriveType != DriveType.Removable))
                    {
                        continue;
                    }
                    string root = drive.RootDirectory.FullName;
                    if (alreadySelected.Any(delegate(string path) { return SamePath(path, root); }))
                    {
                        continue;
                    }
                    ListViewItem item = new ListViewItem(root);
                    item.Tag = root;
                    item.SubItems.Add(drive.VolumeLabel);
                    item.SubItems.Add(drive.DriveFormat);
                    item.SubItems.Add((drive.TotalSize / 1073741824D).ToString("0.#") + " GB");
                    drives.Items.Add(item);
                }
                catch (Exception)
                {
                }
            }
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8), BackColor = UiTheme.Surface };
            Button ok = UiTheme.PrimaryButton("添加选中分区");
            ThemeButton cancel = new ThemeButton { Text = "取消", Width = 92, DialogResult = DialogResult.Cancel };
            CyberIcons.Assign(ok, CyberIconKind.Add, UiTheme.Navigation);
            ok.Enabled = false;
            drives.ItemChecked += delegate { ok.Enabled = drives.CheckedItems.Count > 0; };
            ok.Click += delegate
            {
                SelectedPaths = drives.CheckedItems.Cast<ListViewItem>().Select(delegate(ListViewItem item) { return (string)item.Tag; }).ToList();
                DialogResult = DialogResult.OK;
                Close();
            };
            buttons.Controls.Add(ok);
            buttons.Controls.Add(cancel);
            Controls.Add(drives);
            Controls.Add(help);
            Controls.Add(buttons);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        public IList<string> SelectedPaths { get; private set; }

        private static bool SamePath(string left, string right)
        {
            return string.Equals(left.TrimEnd('\\', '/'), right.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
        }
    }
}
