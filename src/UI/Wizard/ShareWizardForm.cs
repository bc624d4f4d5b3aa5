/*
 * A six-step Windows Forms wizard collects target folders, share names, accounts, per-account
 * access levels and a network profile for creating several shares at once. Each step control is
 * kept in a list, and only the control whose index equals the model's current step is placed in
 * the content host. Change events from the step controls run ValidateCurrent, which stores results
 * on the model and enables or disables the next button. The account checklist and the permission
 * grid mirror each other row by row, and a shared flag stops their two handlers from triggering
 * each other. The form does not create shares itself: it raises CreateRequested and
 * NewAccountRequested for the owner to handle.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using LanShareAssistant.Application.Validation;
using LanShareAssistant.Domain;
using LanShareAssistant.UI.Theme;

namespace LanShareAssistant.UI.Wizard
{
    public sealed class ShareWizardForm : Form
    {
        private readonly ShareWizardViewModel model;
        /// <summary>
        /// Indexed by (int)model.CurrentStep, so the order of the Add calls in the constructor must
        /// match the WizardStep numbering, as must the heading, hint and label arrays.
        /// </summary>
        private readonly IList<Control> steps = new List<Control>();
        private readonly Panel host = new Panel();
        private readonly Label validation = new Label();
        private readonly Button previous = new ThemeButton { Text = "上一步" };
        private readonly Button next = UiTheme.PrimaryButton("下一步");
        private readonly TargetStepControl target = new TargetStepControl();
        private readonly ShareInfoStepControl info = new ShareInfoStepControl();
        private readonly NetworkStepControl network = new NetworkStepControl();
        private readonly ReviewStepControl review = new ReviewStepControl();
        private readonly AccountStepControl accountStep = new AccountStepControl();
        private readonly PermissionStepControl permissionStep = new PermissionStepControl();
        /// <summary>
        /// One label per step, filled in BuildLayout from the six step names.
        /// </summary>
        private readonly Label[] stepLabels = new Label[6];
        /// <summary>
        /// Created once and shared by all step labels; ShowStep switches each label between these
        /// two fonts.
        /// </summary>
        private readonly Font stepFont = UiTheme.Font(9), activeStepFont = UiTheme.Font(9, FontStyle.Bold);
        /// <summary>
        /// Set while one of the account list or permission grid is being updated in code, so that
        /// the other one's change handler returns at once instead of writing back.
        /// </summary>
        private bool syncingPermissions;
        private readonly Label stepHeading = new Label();
        private readonly Label stepHint = new Label();

        public event EventHandler CreateRequested;
        public event EventHandler NewAccountRequested;

        public ShareWizardViewModel Model { get { return model; } }
        public IList<string> TargetPaths { get { return target.TargetPaths; } }
        public IList<WizardShareTarget> ShareTargets { get { return info.Targets; } }
        public string ShareDescription { get { return info.Description; } }

        public ShareWizardForm()
        {
            model = new ShareWizardViewModel();
            Text = "创建共享 — 六步批量向导";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(980, 650);
            MinimumSize = new Size(900, 600);
            UiTheme.Apply(this);
            Shown += delegate { FitToWorkingArea(this); };
            // Step controls that are not shown are not in the form's control tree, so disposing
            // the form would not reach them; this disposes all six explicitly.
            Disposed += delegate { foreach (var step in steps) step.Dispose(); };
            steps.Add(target);
            steps.Add(info);
            steps.Add(accountStep);
            steps.Add(permissionStep);
            steps.Add(network);
            steps.Add(review);
            BuildLayout();
            // Pushes the current paths into the share-info step so its share-name list follows the
            // targets.
            target.ValueChanged += delegate { info.ApplyTargets(target.TargetPaths); ValidateCurrent(); };
            info.ValueChanged += delegate { ValidateCurrent(); };
            network.Profile.SelectedIndexChanged += delegate { ValidateCurrent(); };
            accountStep.Accounts.ItemCheck += AccountSelectionChanged;
            permissionStep.Matrix.CellValueChanged += PermissionChanged;
            // A combo-box cell normally reports a new value only when it loses focus; committing
            // as soon as it is dirty makes PermissionChanged run on each selection.
            permissionStep.Matrix.CurrentCellDirtyStateChanged += delegate
            {
                if (permissionStep.Matrix.IsCurrentCellDirty) permissionStep.Matrix.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            accountStep.NewAccountButton.Click += delegate { if (NewAccountRequested != null) NewAccountRequested(this, EventArgs.Empty); };
            previous.Click += delegate { MoveStep(-1); };
            next.Click += delegate
            {
                // On the last step the button requests creation instead of moving, which is why
                // ShowStep relabels it there.
                if ((int)model.CurrentStep == steps.Count - 1)
                {
                    if (CreateRequested != null) CreateRequested(this, EventArgs.Empty);
                }
                else MoveStep(1);
            };
            ShowStep();
        }

        /// <summary>
        /// Replaces all accounts in the model, the checklist and the grid in the same order, so the
        /// same index refers to the same account in all three. Each account starts checked with the
        /// read-only level. An empty sequence leaves all three empty. The flag keeps both change
        /// handlers inactive while filling.
        /// </summary>
        public void LoadAccounts(IEnumerable<WizardAccountRow> accounts)
        {
            syncingPermissions = true;
            try
            {
                model.ResetAccounts();
                accountStep.Accounts.Items.Clear();
                permissionStep.Matrix.Rows.Clear();
                foreach (var account in accounts)
                {
                    model.Accounts.Add(account);
                    model.SetAccess(account.Sid, AccessLevel.ReadOnly);
                    accountStep.Accounts.Items.Add(account.UserName, true);
                    permissionStep.Matrix.Rows.Add(account.UserName, "只读");
                }
            }
            finally { syncingPermissions = false; }
            ValidateCurrent();
        }

        /// <summary>
        /// Runs when a checklist item is about to change. Checking an item gives the account
        /// ReadOnly and unchecking gives None, and the matching grid row's level cell is rewritten
        /// to agree. Indexes outside the model's account list are ignored.
        /// </summary>
        private void AccountSelectionChanged(object sender, ItemCheckEventArgs args)
        {
            if (syncingPermissions) return;
            if (args.Index < 0 || args.Index >= model.Accounts.Count) return;
            syncingPermissions = true;
            try
            {
                var account = model.Accounts[args.Index];
                model.SetAccess(account.Sid, args.NewValue == CheckState.Checked ? AccessLevel.ReadOnly : AccessLevel.None);
                // Writing this cell raises CellValueChanged, which PermissionChanged ignores
                // because the flag is still set.
                if (args.Index < permissionStep.Matrix.Rows.Count) permissionStep.Matrix.Rows[args.Index].Cells[1].Value = args.NewValue == CheckState.Checked ? "只读" : "禁止访问";
            }
            finally { syncingPermissions = false; }
            // Validation is posted to run after the ItemCheck event has finished; before the
            // window handle exists BeginInvoke cannot be used, so it runs directly.
            if (IsHandleCreated) BeginInvoke(new Action(ValidateCurrent)); else ValidateCurrent();
        }

        /// <summary>
        /// Reads the text of the level cell (column 1) and maps it to an access level: "读写" gives
        /// ReadWrite, "只读" gives ReadOnly, and any other text, including null, gives None. The
        /// model is updated and the checklist item is checked unless the level is None. Other
        /// columns and out-of-range rows are ignored.
        /// </summary>
        private void PermissionChanged(object sender, DataGridViewCellEventArgs args)
        {
            if (syncingPermissions) return;
            if (args.ColumnIndex != 1 || args.RowIndex < 0 || args.RowIndex >= model.Accounts.Count) return;
            var value = permissionStep.Matrix.Rows[args.RowIndex].Cells[1].Value;
            var text = value == null ? string.Empty : value.ToString();
            var level = text == "读写" ? AccessLevel.ReadWrite : text == "只读" ? AccessLevel.ReadOnly : AccessLevel.None;
            syncingPermissions = true;
            try
            {
                model.SetAccess(model.Accounts[args.RowIndex].Sid, level);
                // SetItemChecked raises ItemCheck, which AccountSelectionChanged skips because the
                // flag is set.
                accountStep.Accounts.SetItemChecked(args.RowIndex, level != AccessLevel.None);
            }
            finally { syncingPermissions = false; }
            ValidateCurrent();
        }

        private void BuildLayout()
        {
            // Two columns by two rows: a fixed 188-pixel navigation column spanning both rows, and
            // on the right the step content above a 72-pixel button bar.
            var outer = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 2,
                BackColor = UiTheme.Surface,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            outer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 188F));
            outer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            outer.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            outer.RowStyles.Add(new RowStyle(SizeType.Absolute, 72F));
            Controls.Add(outer);

            var nav = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Padding = new Padding(16, 28, 16, 16),
                BackColor = UiTheme.Canvas,
                Margin = Padding.Empty
            };
            nav.Controls.Add(new Label { Text = "创建共享", Width = 156, Height = 40, ForeColor = UiTheme.Text, Font = UiTheme.Font(14, FontStyle.Bold), Margin = new Padding(10, 0, 0, 28) });
            var names = new[] { "选择目标", "共享信息", "访问账号", "账号权限", "网络设置", "确认创建" };
            for (var i = 0; i < names.Length; i++)
            {
                stepLabels[i] = new Label
                {
                    Text = (i + 1).ToString("00") + "   " + names[i],
                    Width = 156,
                    Height = 42,
                    Padding = new Padding(12, 0, 0, 0),
                    TextAlign = ContentAlignment.MiddleLeft,
                    ForeColor = UiTheme.Muted,
                    BackColor = UiTheme.Canvas,
                    Font = UiTheme.Font(9),
                    Margin = new Padding(0, 0, 0, 8)
                };
                RoundStepLabel(stepLabels[i]);
                nav.Controls.Add(stepLabels[i]);
            }
            outer.Controls.Add(nav, 0, 0);
            outer.SetRowSpan(nav, 2);

            var content = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Surface, Padding = new Padding(32, 28, 32, 0), Margin = Padding.Empty };
            var heading = new Panel { Dock = DockStyle.Top, Height = 90, BackColor = UiTheme.Surface };
            stepHeading.Location = new Point(0, 0);
            stepHeading.AutoSize = true;
            stepHeading.Font = UiTheme.Font(21, FontStyle.Bold);
            stepHint.Location = new Point(0, 48);
            stepHint.Size = new Size(600, 30);
            stepHint.ForeColor = UiTheme.Muted;
            stepHint.AutoEllipsis = true;
            heading.Resize += delegate { stepHint.Width = heading.Width; };
            heading.Controls.Add(stepHeading);
            heading.Controls.Add(stepHint);
            host.Dock = DockStyle.Fill;
            host.Padding = new Padding(0, 0, 0, 16);
            host.BackColor = UiTheme.Surface;
            var validationPanel = new Panel { Dock = DockStyle.Bottom, Height = 90, BackColor = UiTheme.Surface, Padding = new Padding(0, 12, 0, 8), AutoScroll = true };
            validation.AutoSize = true;
            validation.Location = new Point(0, 12);
            validation.Font = UiTheme.Font(9);
            // Limits the auto-sized label to the panel width, never below 100, so long messages
            // wrap, and the panel scrolls when they are taller than it.
            validationPanel.Resize += delegate { validation.MaximumSize = new Size(Math.Max(100, validationPanel.Width - 20), 0); };
            validationPanel.Controls.Add(validation);
            // Draws a border line along the top edge of the validation area.
            validationPanel.Paint += delegate(object sender, PaintEventArgs e)
            {
                using (var pen = new Pen(UiTheme.Border))
                    e.Graphics.DrawLine(pen, 0, 0, validationPanel.Width, 0);
            };
            // Docking is applied from the last added control to the first, so the heading and
            // validation panel take their edges before the Fill host gets the space left.
            content.Controls.Add(host);
            content.Controls.Add(validationPanel);
            content.Controls.Add(heading);
            outer.Controls.Add(content, 1, 0);

            // With right-to-left flow the first control added, the next button, ends up at the far
            // right, followed by previous and then cancel.
            var bar = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = new Padding(0, 12, 29, 12), BackColor = UiTheme.Surface, Margin = Padding.Empty };
            var cancel = new ThemeButton { Text = "取消", Tag = "ghost", DialogResult = DialogResult.Cancel };
            CyberIcons.Assign(previous, CyberIconKind.Back, UiTheme.Muted);
            CyberIcons.Assign(next, CyberIconKind.Next, Color.White);
            next.AutoSize = false;
            next.Size = new Size(164, 42);
            previous.Size = new Size(108, 42);
            cancel.Size = new Size(84, 42);
            bar.Controls.Add(next);
            bar.Controls.Add(previous);
            bar.Controls.Add(cancel);
            outer.Controls.Add(bar, 1, 1);
            // Pressing Escape clicks this button, closing the form with DialogResult.Cancel.
            CancelButton = cancel;
        }

        /// <summary>
        /// Validates before moving so forward moves use a fresh CanGoNext; moving back is never
        /// blocked. The index is clamped to the valid range, so on the first step a delta of -1
        /// gives Math.Max(0, -1) = 0 and the step stays the same.
        /// </summary>
        private void MoveStep(int delta)
        {
            ValidateCurrent();
            if (delta > 0 && !model.CanGoNext) return;
            var stepIndex = Math.Max(0, Math.Min(steps.Count - 1, (int)model.CurrentStep + delta));
            model.CurrentStep = (WizardStep)stepIndex;
            ShowStep();
        }

        /// <summary>
        /// Replaces the host's single child with the current step's control, updates the heading,
        /// hint, button state and navigation highlight, and rebuilds the review text only when the
        /// review step is shown.
        /// </summary>
        private void ShowStep()
        {
            var copy = new[] { "选择共享内容", "命名你的共享", "谁可以访问", "设置访问权限", "确认网络范围", "一切准备就绪" };
            var hints = new[] { "一次添加多个目标，统一设置访问账号与权限。", "共享名称将显示在其他电脑的资源管理器中。", "勾选允许访问这些共享的专用账号。", "按账号分配只读或读写权限。", "共享将向专用网络中的本地设备开放。", "检查以下信息，确认后开始创建共享。" };
            stepHeading.Text = copy[(int)model.CurrentStep];
            stepHint.Text = hints[(int)model.CurrentStep];
            host.Controls.Clear();

            var control = steps[(int)model.CurrentStep];
            control.Dock = DockStyle.Fill;
            host.Controls.Add(control);
            previous.Enabled = model.CurrentStep != WizardStep.Target;
            // On review the button shows how many shares will be created, taken from the
            // share-info targets.
            next.Text = model.CurrentStep == WizardStep.Review ? "创建 " + info.Targets.Count + " 个共享" : "下一步";
            for (var i = 0; i < stepLabels.Length; i++)
            {
                var active = i == (int)model.CurrentStep;
                stepLabels[i].BackColor = active ? UiTheme.Selection : UiTheme.Canvas;
                stepLabels[i].ForeColor = active ? UiTheme.Primary : UiTheme.NavigationMuted;
                stepLabels[i].Font = active ? activeStepFont : stepFont;
            }
            if (model.CurrentStep == WizardStep.Review) review.Review.Text = "批量目标（" + info.Targets.Count + "）：\r\n" + string.Join("\r\n", info.Targets.Select(item => item.ShareName + "  ←  " + item.TargetPath).ToArray()) + "\r\n\r\n账号权限（应用到全部目标）：\r\n" + model.BuildReviewText() + "\r\n\r\n网络：专用网络 / LocalSubnet / TCP 445";
            ValidateCurrent();
        }

        /// <summary>
        /// Validates only the current step. Target requires at least one path and every path to
        /// exist as a directory, listing the missing ones. Share info checks each name against the
        /// names before it, and fails if the counts of targets and paths differ or no targets
        /// exist. Network passes only for the Private profile. The other steps use the model's
        /// CanGoNext. Review enables the next button from CanCreate instead of CanGoNext.
        /// </summary>
        private void ValidateCurrent()
        {
            if (model.CurrentStep == WizardStep.Target)
            {
                var paths = target.TargetPaths;
                var missing = paths.Where(item => !Directory.Exists(item)).ToArray();
                model.TargetValidation = paths.Count != 0 && missing.Length == 0 ? WizardValidation.Success() : WizardValidation.Error(paths.Count == 0 ? "请至少添加一个磁盘或文件夹。" : "以下目标不存在或无法访问：\r\n" + string.Join("\r\n", missing));
                ApplyValidation(model.TargetValidation);
            }
            else if (model.CurrentStep == WizardStep.ShareInfo)
            {
                var errors = new List<string>();
                var names = new List<string>();
                foreach (var item in info.Targets)
                {
                    // Each name is checked together with the names of the earlier targets, which
                    // are collected in order in the names list.
                    var result = new ShareNameValidator().Validate(item.ShareName, names);
                    if (!result.IsValid) errors.Add(item.TargetPath + "：" + string.Join("；", result.Errors.ToArray()));
                    names.Add(item.ShareName);
                }
                if (info.Targets.Count != target.TargetPaths.Count) errors.Add("目标列表与共享名称列表不同步，请返回上一步重新确认。");
                model.ShareValidation = errors.Count == 0 && info.Targets.Count != 0 ? WizardValidation.Success() : WizardValidation.Error(string.Join("\r\n", errors.ToArray()));
                ApplyValidation(model.ShareValidation);
            }
            else if (model.CurrentStep == WizardStep.Network)
            {
                // Combo index 1 maps to Public, 2 to DomainAuthenticated, 3 to Unknown, and every
                // other index, including 0 and -1 for no selection, to Private.
                model.NetworkProfile = network.Profile.SelectedIndex == 1 ? NetworkProfileKind.Public : network.Profile.SelectedIndex == 2 ? NetworkProfileKind.DomainAuthenticated : network.Profile.SelectedIndex == 3 ? NetworkProfileKind.Unknown : NetworkProfileKind.Private;
                ApplyValidation(model.NetworkProfile == NetworkProfileKind.Private ? WizardValidation.Success() : WizardValidation.Error("只有专用网络可以创建共享。"));
            }
            else ApplyValidation(model.CanGoNext ? WizardValidation.Success() : WizardValidation.Error("请至少为一个账号设置只读或读写权限。"));
            next.Enabled = model.CurrentStep == WizardStep.Review ? model.CanCreate : model.CanGoNext;
        }

        /// <summary>
        /// Shows a fixed ready text on success or the result's message otherwise, coloured as
        /// success or warning.
        /// </summary>
        private void ApplyValidation(WizardValidation result)
        {
            validation.Text = result.IsValid ? "✓  已准备就绪，可以继续。" : result.Message;
            validation.ForeColor = StatusPalette.ColorFor(result.IsValid ? StatusKind.Success : StatusKind.Warning);
        }

        /// <summary>
        /// Shrinks and moves the form so it lies inside the screen's working area with a 24-pixel
        /// margin, but never below MinimumSize. Example: area 1280x680 at (0,0) and a 996x690 form
        /// give width Math.Min(996, Math.Max(900, 1256)) = 996 and height Math.Min(690,
        /// Math.Max(600, 656)) = 656; left is then held between 0 and 1280 - 996 = 284.
        /// </summary>
        private static void FitToWorkingArea(Form form)
        {
            var area = Screen.FromControl(form).WorkingArea;
            var width = Math.Min(form.Width, Math.Max(form.MinimumSize.Width, area.Width - 24));
            var height = Math.Min(form.Height, Math.Max(form.MinimumSize.Height, area.Height - 24));
            var left = Math.Max(area.Left, Math.Min(form.Left, area.Right - width));
            var top = Math.Max(area.Top, Math.Min(form.Top, area.Bottom - height));
            form.Bounds = new Rectangle(left, top, width, height);
        }

        /// <summary>
        /// Clips the label to a rounded rectangle, with 8 passed as the corner size, rebuilding the
        /// region on every resize and disposing the previous one. Sizes of one pixel or less are
        /// skipped. The handler is also called once at once so the label's starting size gets a
        /// region.
        /// </summary>
        private static void RoundStepLabel(Label label)
        {
            EventHandler resize = new EventHandler(delegate
            {
                if (label.Width <= 1 || label.Height <= 1) return;
                using (var path = UiTheme.RoundedPath(new Rectangle(0, 0, label.Width, label.Height), 8))
                {
                    var old = label.Region;
                    label.Region = new Region(path);
                    if (old != null) old.Dispose();
                }
            });
            label.Resize += resize;
            resize(label, EventArgs.Empty);
        }
    }

    /// <summary>
    /// One selectable account; its Sid is the key the model uses for access levels, and UserName is
    /// what the checklist and grid show.
    /// </summary>
    public sealed class WizardAccountRow
    {
        public string Sid { get; set; }
        public string UserName { get; set; }
        public string DisplayName { get; set; }
    }

    /// <summary>
    /// Immutable result created only through Success, which has an empty message, or Error.
    /// </summary>
    public sealed class WizardValidation
    {
        public bool IsValid { get; private set; }
        public string Message { get; private set; }
        private WizardValidation(bool valid, string message) { IsValid = valid; Message = message; }
        public static WizardValidation Success() { return new WizardValidation(true, string.Empty); }
        public static WizardValidation Error(string message) { return new WizardValidation(false, message); }
    }
}
