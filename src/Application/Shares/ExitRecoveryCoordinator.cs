/*
 * Takes managed SMB shares offline and disables tool-created accounts, then later brings them
 * back. The work list is persisted in AppState.ExitRecovery so an interrupted run can continue.
 * Suspend records share ids and account SIDs and saves state before changing anything, then
 * deletes shares and disables accounts while leaving those entries in the plan. Restore walks the
 * plan: it re-enables accounts, recreates missing shares from their stored definitions and ensures
 * the firewall rule, removing each entry only once it is done. Both methods report progress and
 * per-item errors in an ExitRecoverySummary instead of throwing for single failures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanShareAssistant.Application.Accounts;
using LanShareAssistant.Contracts;
using LanShareAssistant.Domain;

namespace LanShareAssistant.Application.Shares
{
    /// <summary>
    /// Planned counts give what a run attempted and Completed counts what succeeded. Remaining
    /// counts give what is still in the stored plan afterwards, which can include entries from
    /// earlier runs.
    /// </summary>
    public sealed class ExitRecoverySummary
    {
        public ExitRecoverySummary()
        {
            Errors = new List<string>();
        }

        public int PlannedShares { get; set; }
        public int PlannedAccounts { get; set; }
        public int SharesCompleted { get; set; }
        public int AccountsCompleted { get; set; }
        public int RemainingShares { get; set; }
        public int RemainingAccounts { get; set; }
        public IList<string> Errors { get; private set; }
        /// <summary>
        /// Success means no item or save step added an error, even when nothing was planned.
        /// </summary>
        public bool Succeeded { get { return Errors.Count == 0; } }
    }

    public sealed class ExitRecoveryCoordinator
    {
        private readonly ISmbShareGateway shares;
        private readonly AccountCoordinator accounts;
        private readonly IFirewallGateway firewall;
        private readonly IStateStore stateStore;
        private readonly FirewallRuleSpec firewallRule;

        public ExitRecoveryCoordinator(
            ISmbShareGateway shares,
            AccountCoordinator accounts,
            IFirewallGateway firewall,
            IStateStore stateStore,
            FirewallRuleSpec firewallRule)
        {
            if (shares == null) { throw new ArgumentNullException("shares"); }
            if (accounts == null) { throw new ArgumentNullException("accounts"); }
            if (firewall == null) { throw new ArgumentNullException("firewall"); }
            if (stateStore == null) { throw new ArgumentNullException("stateStore"); }
            if (firewallRule == null) { throw new ArgumentNullException("firewallRule"); }
            this.shares = shares;
            this.accounts = accounts;
            this.firewall = firewall;
            this.stateStore = stateStore;
            this.firewallRule = firewallRule;
        }

        public ExitRecoverySummary Suspend(bool closeShares, bool disableAccounts)
        {
            ExitRecoverySummary summary = new ExitRecoverySummary();
            AppState state = stateStore.Load();
            state.Normalize();
            List<ManagedShare> shares = closeShares
                ? state.Shares.ToList()
                : new List<ManagedShare>();
            // Holds SIDs with real access on any managed share, not only on the shares being
            // closed. An account is disabled only if the tool created it, it is still enabled, and
            // it is in this set. SID matching ignores case.
            HashSet<string> assignedSids = new HashSet<string>(
                state.Shares.SelectMany(item => item.Assignments)
                    .Where(item => item.Access != AccessLevel.None)
                    .Select(item => item.AccountSid),
                StringComparer.OrdinalIgnoreCase);
            List<ManagedAccount> accounts = disableAccounts
                ? state.Accounts.Where(item =>
                    item.CreatedByTool && item.Enabled && assignedSids.Contains(item.Sid)).ToList()
                : new List<ManagedAccount>();
            summary.PlannedShares = shares.Count;
            summary.PlannedAccounts = accounts.Count;
            // With nothing to do, state is neither changed nor saved.
            if (shares.Count == 0 && accounts.Count == 0) { return summary; }
            // Stage all work before changing Windows so an exit can resume.
            if (!state.ExitRecovery.Pending) { state.ExitRecovery.CreatedAtUtc = DateTime.UtcNow; }
            // Ids are added without duplicates, so repeated Suspend calls merge into one plan that
            // keeps its first creation time.
            foreach (ManagedShare share in shares)
            {
                if (!state.ExitRecovery.ShareIds.Contains(share.ShareId))
                {
                    state.ExitRecovery.ShareIds.Add(share.ShareId);
                }
            }
            foreach (ManagedAccount account in accounts)
            {
                if (!state.ExitRecovery.AccountSids.Contains(account.Sid, StringComparer.OrdinalIgnoreCase))
                {
                    state.ExitRecovery.AccountSids.Add(account.Sid);
                }
            }
            // This save precedes every Windows change. If it throws, the exception leaves the
            // method before any share or account is touched.
            stateStore.Save(state);
            foreach (ManagedShare share in shares)
            {
                try
                {
                    SmbShareState current = this.shares.Find(share.ShareName);
                    // A share that is already gone counts as done. A share with the same name but
                    // a different path or no matching marker is reported as a conflict and left in
                    // place, so only shares matching this plan are deleted.
                    OperationResult result = current == null
                        ? OperationResult.Success()
                        : IsExpectedShare(current, share)
                            ? this.shares.Delete(share.ShareName)
                            : OperationResult.Failure(
                                "SHARE_NAME_CONFLICT",
                                "同名共享已存在，但路径或所有权标记与退出计划不一致。");
                    if (result.Succeeded) { summary.SharesCompleted++; }
                    else { summary.Errors.Add(share.ShareName + "：" + result.Message); }
                }
                catch (Exception error) { summary.Errors.Add(share.ShareName + "：" + error.Message); }
            }
            foreach (ManagedAccount account in accounts)
            {
                try
                {
                    OperationResult result = this.accounts.SetEnabled(account.Sid, false);
                    if (result.Succeeded)
                    {
                        // Updating the in-memory account lets the final save record it as
                        // disabled.
                        account.Enabled = false;
                        summary.AccountsCompleted++;
                    }
                    else { summary.Errors.Add(account.UserName + "：" + result.Message); }
                }
                catch (Exception error) { summary.Errors.Add(account.UserName + "：" + error.Message); }
            }
            // A failure of this second save is reported as an error rather than thrown, since the
            // first save already holds the plan.
            try { stateStore.Save(state); }
            catch (Exception error) { summary.Errors.Add("保存退出恢复计划：" + error.Message); }
            // Suspend removes no plan entries, so these counts cover everything waiting for
            // Restore.
            summary.RemainingShares = state.ExitRecovery.ShareIds.Count;
            summary.RemainingAccounts = state.ExitRecovery.AccountSids.Count;
            return summary;
        }

        /// <summary>
        /// Accounts are restored before shares. An entry whose account or share no longer exists in
        /// state is dropped and counted as completed, while entries that fail stay in the plan for
        /// a later call.
        /// </summary>
        public ExitRecoverySummary Restore()
        {
            ExitRecoverySummary summary = new ExitRecoverySummary();
            AppState state = stateStore.Load();
            state.Normalize();
            List<string> sids = state.ExitRecovery.AccountSids.ToList();
            List<Guid> shareIds = state.ExitRecovery.ShareIds.ToList();
            summary.PlannedAccounts = sids.Count;
            summary.PlannedShares = shareIds.Count;
            foreach (string sid in sids)
            {
                ManagedAccount account = state.Accounts.FirstOrDefault(item =>
                    string.Equals(item.Sid, sid, StringComparison.OrdinalIgnoreCase));
                if (account == null)
                {
                    state.ExitRecovery.AccountSids.RemoveAll(item =>
                        string.Equals(item, sid, StringComparison.OrdinalIgnoreCase));
                    summary.AccountsCompleted++;
                    continue;
                }
                try
                {
                    OperationResult result = accounts.SetEnabled(sid, true);
                    if (result.Succeeded)
                    {
                        account.Enabled = true;
                        state.ExitRecovery.AccountSids.RemoveAll(item =>
                            string.Equals(item, sid, StringComparison.OrdinalIgnoreCase));
                        summary.AccountsCompleted++;
                    }
                    else { summary.Errors.Add(account.UserName + "：" + result.Message); }
                }
                catch (Exception error) { summary.Errors.Add(account.UserName + "：" + error.Message); }
            }
            // Restored share ids are held back until the firewall rule is ensured. If that fails
            // or throws, they stay pending and uncounted, and the next Restore finds the shares
            // present and matching, then tries the rule again.
            List<Guid> restoredShares = new List<Guid>();
            foreach (Guid id in shareIds)
            {
                ManagedShare share = state.Shares.FirstOrDefault(item => item.ShareId == id);
                if (share == null)
                {
                    state.ExitRecovery.ShareIds.Remove(id);
                    summary.SharesCompleted++;
                    continue;
                }
                try
                {
                    SmbShareState current = shares.Find(share.ShareName);
                    OperationResult result;
                    // Only a missing share is created. A conflicting share under the same name is
                    // reported, not replaced.
                    if (current == null)
                    {
                        result = shares.Create(BuildRestoreRequest(share));
                    }
                    else if (IsExpectedShare(current, share))
                    {
                        // A concurrent restore or an earlier interrupted attempt already
                        // completed this idempotent share repair.
                        result = OperationResult.Success();
                    }
                    else
                    {
                        result = OperationResult.Failure(
                            "SHARE_NAME_CONFLICT",
                            "同名共享已存在，但路径或所有权标记与恢复计划不一致。");
                    }
                    if (result.Succeeded) { restoredShares.Add(id); }
                    else { summary.Errors.Add(share.ShareName + "：" + result.Message); }
                }
                catch (Exception error) { summary.Errors.Add(share.ShareName + "：" + error.Message); }
            }
            if (restoredShares.Count > 0)
            {
                try
                {
                    OperationResult firewallResult = firewall.Ensure(firewallRule);
                    if (firewallResult.Succeeded)
                    {
                        foreach (Guid id in restoredShares)
                        {
                            state.ExitRecovery.ShareIds.Remove(id);
                            summary.SharesCompleted++;
                        }
                    }
                    else
                    {
                        summary.Errors.Add("防火墙规则：" + firewallResult.Message);
                    }
                }
                catch (Exception error) { summary.Errors.Add("防火墙规则：" + error.Message); }
            }
            // Once nothing is pending, the recovery state is replaced with a new
            // ExitRecoveryState.
            if (!state.ExitRecovery.Pending) { state.ExitRecovery = new ExitRecoveryState(); }
            // Unlike Suspend's final save, an exception here is not caught and leaves the method.
            stateStore.Save(state);
            summary.RemainingShares = state.ExitRecovery.ShareIds.Count;
            summary.RemainingAccounts = state.ExitRecovery.AccountSids.Count;
            return summary;
        }

        /// <summary>
        /// Builds a create request from the stored share, putting the ownership marker at the start
        /// of the description so IsExpectedShare accepts the new share. Example: a description of
        /// Team becomes the marker followed by " | Team". Every assignment, including those with no
        /// access, is copied into a new object.
        /// </summary>
        private static ShareCreateRequest BuildRestoreRequest(ManagedShare share)
        {
            ShareCreateRequest request = new ShareCreateRequest
            {
                ShareName = share.ShareName,
                TargetPath = share.StableTargetPath,
                Description = ExpectedMarker(share) +
                    (string.IsNullOrWhiteSpace(share.Description) ? string.Empty : " | " + share.Description)
            };
            foreach (ShareAssignment assignment in share.Assignments)
            {
                request.Assignments.Add(new ShareAssignment
                {
                    AccountSid = assignment.AccountSid,
                    Access = assignment.Access
                });
            }
            return request;
        }

        /// <summary>
        /// A share counts as the plan's own only if its path matches and its description is exactly
        /// the marker, or the marker followed by a space, '|' or ':'. Example: the marker plus " |
        /// Team" passes, while the marker followed directly by 'x' fails.
        /// </summary>
        private static bool IsExpectedShare(SmbShareState actual, ManagedShare expected)
        {
            if (actual == null
                || string.IsNullOrEmpty(actual.Description)
                || !PathsEqual(actual.TargetPath, expected.StableTargetPath))
            {
                return false;
            }
            string marker = ExpectedMarker(expected);
            if (string.Equals(actual.Description, marker, StringComparison.Ordinal)) { return true; }
            if (!actual.Description.StartsWith(marker, StringComparison.Ordinal)
                || actual.Description.Length <= marker.Length)
            {
                return false;
            }
            char separator = actual.Description[marker.Length];
            return separator == ' ' || separator == '|' || separator == ':';
        }

        /// <summary>
        /// Format "D" gives the hyphenated 36-character GUID, so each share id yields one fixed
        /// marker.
        /// </summary>
        private static string ExpectedMarker(ManagedShare share)
        {
            return "LanShareAssistant:" + share.ShareId.ToString("D");
        }

        /// <summary>
        /// Case and trailing backslashes are ignored, and null counts as empty. Example: C:\Data\
        /// and c:\data compare equal.
        /// </summary>
        private static bool PathsEqual(string left, string right)
        {
            string normalizedLeft = (left ?? string.Empty).TrimEnd('\\');
            string normalizedRight = (right ?? string.Empty).TrimEnd('\\');
            return string.Equals(normalizedLeft, normalizedRight, StringComparison.OrdinalIgnoreCase);
        }
    }
}
