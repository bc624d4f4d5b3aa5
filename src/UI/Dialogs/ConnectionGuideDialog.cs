/*
 * Shows a read-only, scrollable connection guide with a copy-to-clipboard button and a close
 * button, laid out as a title, a text area that takes the spare height, and a button row.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LanShareAssistant.UI.Theme;

namespace LanShareAssistant.UI.Dialogs
{
    /// <summary>Shows how to connect to a share and copies the guide to the clipboard.</summary>
    public sealed class ConnectionGuideDialog : Form
    {
        public ConnectionGuideDialog(string guide)
        {
            Text = "连接方法";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(520, 380);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            UiTheme.Apply(this);
            // There are three rows: the auto-sized title, the guide text filling 100% of the
            // remaining height, and the auto-sized button row.
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(28, 22, 28, 20), ColumnCount = 1, RowCount = 3 };
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.Controls.Add(new Label { Text = "在其他电脑上访问此共享", AutoSize = true, Font = UiTheme.Font(14, FontStyle.Bold), Margin = new Padding(0, 0, 0, 12) });
            layout.Controls.Add(new TextBox { Text = guide, ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, BackColor = UiTheme.Surface, BorderStyle = BorderStyle.FixedSingle });
            // With right-to-left flow, the close button, added first, sits at the far right and
            // copy sits to its left.
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Margin = new Padding(0, 14, 0, 0) };
            ThemeButton close = new ThemeButton { Text = "关闭", Width = 96, DialogResult = DialogResult.Cancel };
            Button copy = UiTheme.PrimaryButton("复制");
            CyberIcons.Assign(copy, CyberIconKind.Copy, UiTheme.Navigation);
            copy.Click += delegate
            {
                // A clipboard failure is reported in a warning box, and the dialog stays open so
                // the user can try again.
                try { Clipboard.SetText(guide); }
                catch (Exception exception) { MessageBox.Show(this, "无法写入剪贴板：" + exception.Message, "复制失败", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            };
            buttons.Controls.Add(close);
            buttons.Controls.Add(copy);
            layout.Controls.Add(buttons);
            Controls.Add(layout);
            // Enter copies the guide instead of closing. Escape closes through the close button,
            // whose Cancel result ends the modal dialog.
            AcceptButton = copy;
            ActiveControl = copy;
            CancelButton = close;
        }
    }
}
