/*
 * Shows the outcome of an update check. Only when an update is available does it offer a download
 * button, which asks for a save path and then runs the gateway's download on a thread-pool thread
 * while the dialog is disabled. The result is shown once the work is posted back through
 * ApplicationComposition.TryBeginInvoke.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using LanShareAssistant.Application.Updates;
using LanShareAssistant.Contracts;
using LanShareAssistant.Domain;
using LanShareAssistant.UI.Theme;

namespace LanShareAssistant.UI.Updates
{
    /// <summary>Shows the result of an update check and downloads the new package on request.</summary>
    public sealed class UpdateDialog : Form
    {
        private readonly UpdateCheck check;
        private readonly IUpdateGateway gateway;
        public UpdateDialog(UpdateCheck check, IUpdateGateway gateway)
        {
            this.check = check;
            this.gateway = gateway;
            Text = "检查更新";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(460, 320);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            UiTheme.Apply(this);
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(28, 22, 28, 20), ColumnCount = 1, RowCount = 3 };
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // The heading names the latest version only when an update is available.
            layout.Controls.Add(new Label { Text = check.UpdateAvailable ? "发现新版本 " + check.LatestVersion : "当前已是最新版本", AutoSize = true, Font = UiTheme.Font(14, FontStyle.Bold), Margin = new Padding(0, 0, 0, 12) });
            layout.Controls.Add(new Label
            {
                Text = "当前版本：" + check.CurrentVersion + "\r\n最新版本：" + check.LatestVersion +
                    "\r\n发布日期：" + check.Release.PublishedAt + "\r\n\r\n" + check.Release.Summary,
                Dock = DockStyle.Fill
            });
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Margin = new Padding(0, 14, 0, 0) };
            ThemeButton close = new ThemeButton { Text = "关闭", Width = 96, DialogResult = DialogResult.Cancel };
            buttons.Controls.Add(close);
            // Close is the default button at first; when an update is available, download replaces
            // it, so Enter starts the download.
            AcceptButton = close;
            CancelButton = close;
            if (check.UpdateAvailable)
            {
                Button download = UiTheme.PrimaryButton("下载更新包…");
                CyberIcons.Assign(download, CyberIconKind.Download, UiTheme.Navigation);
                download.Click += Download;
                buttons.Controls.Add(download);
                AcceptButton = download;
            }
            layout.Controls.Add(buttons);
            Controls.Add(layout);
        }

        /// <summary>
        /// Asks for the target path before any work starts; cancelling the save dialog leaves
        /// everything unchanged.
        /// </summary>
        private void Download(object sender, EventArgs args)
        {
            string path;
            using (SaveFileDialog save = new SaveFileDialog { Filter = "更新包 (*.zip)|*.zip", DefaultExt = "zip", FileName = check.Release.FileName })
            {
                if (save.ShowDialog(this) != DialogResult.OK) return;
                path = save.FileName;
            }
            // The form is disabled and shows a wait cursor until the callback re-enables it, which
            // keeps a second download from starting meanwhile.
            Enabled = false;
            UseWaitCursor = true;
            ThreadPool.QueueUserWorkItem(delegate
            {
                OperationResult result;
                // A thrown exception is turned into an UPDATE_DOWNLOAD_FAILED result, so the
                // callback always has a result to report.
                try { result = gateway.Download(check.Release, path); }
                catch (Exception exception) { result = OperationResult.Failure("UPDATE_DOWNLOAD_FAILED", exception.Message); }
                // The controls and the message boxes are handled in this posted delegate rather
                // than on the worker thread.
                ApplicationComposition.TryBeginInvoke(this, delegate
                {
                    Enabled = true;
                    UseWaitCursor = false;
                    if (result.Succeeded) MessageBox.Show(this, "更新包已保存到：\r\n" + path, "下载完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    else MessageBox.Show(this, result.Message, "下载失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                });
            });
        }
    }
}
