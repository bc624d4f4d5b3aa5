/*
 * Shows a page with the snapshot's current runtime issues in a fixed-height panel on top and
 * recent audit records filling the rest. Each Apply rebuilds both lists. A failure while reading
 * the audit log is added as one more issue rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using LanShareAssistant.Contracts;
using LanShareAssistant.Domain;
using LanShareAssistant.UI.Theme;

namespace LanShareAssistant.UI.Settings
{
    /// <summary>The logs page: current runtime issues above the recent audit records.</summary>
    public sealed class RuntimeLogControl : UserControl
    {
        private readonly IAuditLog auditLog;
        private readonly ListView issues = new CyberListView { EmptyTitle = "当前没有运行问题", EmptyDescription = "采集失败、设备离线等问题会显示在这里。", EmptyIcon = CyberIconKind.Logs };
        private readonly ListView records = new CyberListView { EmptyTitle = "暂无操作记录", EmptyDescription = "创建共享、调整权限、断开连接等操作会记录在这里。", EmptyIcon = CyberIconKind.Logs };

        public RuntimeLogControl(IAuditLog auditLog)
        {
            this.auditLog = auditLog;
            Dock = DockStyle.Fill; BackColor = UiTheme.Canvas;
            issues.Dock = DockStyle.Fill; issues.View = View.Details; issues.FullRowSelect = true;
            issues.Columns.Add("运行问题", 760);
            records.Dock = DockStyle.Fill; records.View = View.Details; records.FullRowSelect = true;
            records.Columns.Add("时间", 150); records.Columns.Add("事件", 170); records.Columns.Add("结果", 110); records.Columns.Add("详情", 420);
            CyberPanel issuePanel = new CyberPanel { Dock = DockStyle.Top, Height = 180, Padding = new Padding(16), CornerRadius = 14 };
            issuePanel.Controls.Add(issues);
            CyberPanel recordPanel = new CyberPanel { Dock = DockStyle.Fill, Padding = new Padding(16), CornerRadius = 14 };
            recordPanel.Controls.Add(records);
            // The issue panel is added last, so it is docked first at the top; the spacer goes
            // under it, and the records panel fills the remainder.
            Controls.Add(recordPanel); Controls.Add(new Panel { Dock = DockStyle.Top, Height = 16 }); Controls.Add(issuePanel);
        }

        public void Apply(RuntimeSnapshot snapshot)
        {
            // Copies the snapshot's issues, so that an audit read failure can be appended without
            // changing the snapshot.
            List<string> problems = new List<string>(snapshot.AccessIssues);
            records.Items.Clear();
            if (auditLog != null)
            {
                try
                {
                    // Asks the log for 200 recent records and lists them newest first, converting
                    // each UTC time to local time.
                    foreach (AuditRecord record in auditLog.ReadRecent(200).OrderByDescending(item => item.UtcTime))
                    {
                        ListViewItem item = new ListViewItem(record.UtcTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"));
                        item.SubItems.Add(record.EventName);
                        // Only the code "OK" is translated to success; any other code is shown as
                        // it stands.
                        item.SubItems.Add(record.ResultCode == "OK" ? "成功" : record.ResultCode);
                        // Record fields appear as key=value pairs separated by two spaces.
                        item.SubItems.Add(string.Join("  ", record.Fields.Select(field => field.Key + "=" + field.Value).ToArray()));
                        records.Items.Add(item);
                    }
                }
                catch (Exception exception)
                {
                    // Rows added before the failure stay in the list, and the error text joins the
                    // issues.
                    problems.Add("读取操作记录失败：" + exception.Message);
                }
            }
            issues.Items.Clear();
            // Every issue row, including an audit read failure, is drawn in the warning colour.
            foreach (string problem in problems) issues.Items.Add(new ListViewItem(problem) { ForeColor = UiTheme.Warning });
        }
    }
}
