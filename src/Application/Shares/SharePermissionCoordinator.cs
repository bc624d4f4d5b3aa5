/*
 * Replaces the account access list of a share recorded in the app state, as a journaled
 * transaction of up to three steps: file-system ACL grants on the target path, the SMB share
 * permissions, then the saved state. Change validates the input and checks that the share and
 * every account exist in the freshly loaded state. It then builds private copies of the old and
 * new lists, so later edits to the caller's list or to the stored list cannot alter what the steps
 * apply or undo. TransactionExecutor runs the steps in order and compensates the applied ones in
 * reverse if a later step throws. The ACL step is added only when SupportsFileSystemAcls accepts
 * the volume and at least one account's access actually differs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using LanShareAssistant.Application.Transactions;
using LanShareAssistant.Contracts;
using LanShareAssistant.Domain;

namespace LanShareAssistant.Application.Shares
{
    public sealed class SharePermissionCoordinator
    {
        private readonly ISmbShareGateway shares;
        private readonly IFileSystemAclGateway fileAcls;
        private readonly IStateStore stateStore;
        private readonly IRecoveryJournal journal;

        public SharePermissionCoordinator(ISmbShareGateway shares, IFileSystemAclGateway fileAcls,
            IStateStore stateStore, IRecoveryJournal journal)
        {
            this.shares = shares;
            this.fileAcls = fileAcls;
            this.stateStore = stateStore;
            this.journal = journal;
        }

        /// <summary>
        /// Validation or membership failures return a failure result before anything is journaled
        /// or changed. Otherwise the result mirrors the transaction outcome, and each call uses a
        /// fresh state load and a new transaction id.
        /// </summary>
        public OperationResult Change(Guid shareId, IList<ShareAssignment> nextAssignments)
        {
            OperationResult validation = Validate(nextAssignments);
            if (!validation.Succeeded) return validation;

            // The state-save step's apply and compensate both close over this one loaded object,
            // so both save the same instance.
            AppState state = stateStore.Load();
            ManagedShare configured = state.Shares.FirstOrDefault(item => item.ShareId == shareId);
            if (configured == null)
                return OperationResult.Failure("NOT_TOOL_SHARE", "共享不在本工具配置中。");
            foreach (ShareAssignment assignment in nextAssignments)
            {
                // This uses exact string equality, while Validate and AccessFor compare SIDs
                // case-insensitively. A SID that differs only in case from the stored one is
                // therefore reported as unmanaged.
                if (!state.Accounts.Any(account => account.Sid == assignment.AccountSid))
                    return OperationResult.Failure("ACCOUNT_NOT_MANAGED", "权限列表包含不受本工具管理的账号。");
            }

            List<ShareAssignment> previous = Copy(configured.Assignments);
            List<ShareAssignment> next = Copy(nextAssignments);
            List<TransactionStep> steps = new List<TransactionStep>();
            // The snapshot is taken inside the step at apply time, so compensation restores the
            // ACL as it was just before this transaction touched it.
            string aclSnapshot = null;
            if (SupportsFileSystemAcls(configured))
            {
                // Example: previous {A:ReadOnly, B:ReadWrite} and next {A:ReadWrite, C:ReadOnly}
                // give the union A, B, C. A goes ReadOnly→ReadWrite, B goes to None and C goes
                // from None to ReadOnly, so all three count as changed; an account with equal
                // access on both sides is dropped.
                List<string> changedSids = previous.Select(item => item.AccountSid)
                    .Concat(next.Select(item => item.AccountSid))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Where(sid => AccessFor(previous, sid) != AccessFor(next, sid))
                    .ToList();
                if (changedSids.Count != 0)
                {
                    steps.Add(new TransactionStep("file-acls", () =>
                        {
                            aclSnapshot = fileAcls.CaptureSddl(configured.StableTargetPath);
                            try
                            {
                                foreach (string sid in changedSids)
                                    fileAcls.ChangeManagedGrant(configured.StableTargetPath, new SecurityIdentifier(sid),
                                        AccessFor(previous, sid), AccessFor(next, sid)).RequireSuccess();
                            }
                            catch (Exception exception)
                            {
                                // The executor compensates only steps that completed, so a partial
                                // failure is undone here. If the restore also fails, the exception
                                // is flagged true (StateMayHaveChanged), and the executor then
                                // leaves the journal entry incomplete.
                                OperationResult restore = fileAcls.RestoreSddl(configured.StableTargetPath, aclSnapshot);
                                if (!restore.Succeeded)
                                    throw new Domain.OperationFailedException("ACL_APPLY_AND_RESTORE_FAILED",
                                        exception.Message + "；ACL 恢复失败：" + restore.Message, true);
                                // After a successful restore, the original exception propagates so
                                // the executor rolls back any earlier applied steps and reports
                                // this error.
                                throw;
                            }
                        },
                        delegate { fileAcls.RestoreSddl(configured.StableTargetPath, aclSnapshot).RequireSuccess(); }));
                }
            }
            // Compensation calls the same method with the two lists swapped, moving the share
            // permissions back from next to previous.
            steps.Add(new TransactionStep("share-acl",
                () => shares.ChangePermissions(configured.ShareName, previous, next).RequireSuccess(),
                () => shares.ChangePermissions(configured.ShareName, next, previous).RequireSuccess()));
            steps.Add(new TransactionStep("state-save",
                delegate
                {
                    // The in-memory list is swapped before saving and put back if the save throws,
                    // so the loaded state stays consistent; the rethrow still triggers rollback.
                    // Compensation swaps back and saves again.
                    Replace(configured.Assignments, next);
                    try { stateStore.Save(state); }
                    catch (Exception) { Replace(configured.Assignments, previous); throw; }
                },
                delegate { Replace(configured.Assignments, previous); stateStore.Save(state); }));

            // The outcome, including any rollback errors, is converted to an OperationResult.
            return ShareCoordinator.ToOperationResult(new TransactionExecutor().Execute(Guid.NewGuid(), steps, journal));
        }

        /// <summary>
        /// Rejects a null or empty list, null entries, any access other than ReadOnly or ReadWrite,
        /// unparsable SIDs and duplicates, returning the first problem found. Duplicates are
        /// compared on the parsed SecurityIdentifier's Value, ignoring case.
        /// </summary>
        private static OperationResult Validate(IList<ShareAssignment> assignments)
        {
            if (assignments == null || assignments.Count == 0)
                return OperationResult.Failure("SHARE_ACCOUNT_REQUIRED", "至少需要一个可访问账号。");
            HashSet<string> sids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ShareAssignment assignment in assignments)
            {
                if (assignment == null || (assignment.Access != AccessLevel.ReadOnly &&
                    assignment.Access != AccessLevel.ReadWrite))
                    return OperationResult.Failure("ACCESS_LEVEL_INVALID", "共享账号权限级别无效。");
                try
                {
                    // The SecurityIdentifier constructor throws ArgumentException, or its subclass
                    // ArgumentNullException for null, on input it cannot parse; both map to
                    // ACCOUNT_SID_INVALID.
                    if (!sids.Add(new SecurityIdentifier(assignment.AccountSid).Value))
                        return OperationResult.Failure("DUPLICATE_ACCOUNT", "同一账号不能重复分配共享权限。");
                }
                catch (ArgumentException)
                {
                    return OperationResult.Failure("ACCOUNT_SID_INVALID", "共享账号 SID 格式无效。");
                }
            }
            return OperationResult.Success();
        }

        /// <summary>
        /// Uses the first case-insensitive match and returns None when the SID is absent. Added or
        /// removed accounts are therefore compared against None.
        /// </summary>
        private static AccessLevel AccessFor(IEnumerable<ShareAssignment> assignments, string sid)
        {
            ShareAssignment found = assignments.FirstOrDefault(item => string.Equals(item.AccountSid, sid, StringComparison.OrdinalIgnoreCase));
            return found == null ? AccessLevel.None : found.Access;
        }

        private static List<ShareAssignment> Copy(IEnumerable<ShareAssignment> assignments)
        {
            return assignments.Select(item => new ShareAssignment { AccountSid = item.AccountSid, Access = item.Access }).ToList();
        }

        /// <summary>
        /// Clears and refills the list in place rather than swapping references, so the list held
        /// inside the state object is what gets saved. The items are new copies that share nothing
        /// with the source.
        /// </summary>
        private static void Replace(IList<ShareAssignment> destination, IEnumerable<ShareAssignment> source)
        {
            destination.Clear();
            foreach (ShareAssignment item in source)
                destination.Add(new ShareAssignment { AccountSid = item.AccountSid, Access = item.Access });
        }

        /// <summary>
        /// A missing volume or an empty file-system name counts as supporting ACLs. Otherwise only
        /// NTFS and ReFS qualify, compared case-insensitively.
        /// </summary>
        private static bool SupportsFileSystemAcls(ManagedShare share)
        {
            return share.Volume == null || string.IsNullOrEmpty(share.Volume.FileSystem) ||
                share.Volume.FileSystem.Equals("NTFS", StringComparison.OrdinalIgnoreCase) ||
                share.Volume.FileSystem.Equals("ReFS", StringComparison.OrdinalIgnoreCase);
        }
    }
}
