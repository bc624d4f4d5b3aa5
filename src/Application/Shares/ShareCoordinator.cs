/*
 * Creates managed SMB shares as one journaled transaction and defines the command and impact data
 * types that share operations use. Create validates the command, rejects name or ID clashes with
 * live shares and the saved state, then builds an ordered list of steps: optional stable mount and
 * overlap check, file ACL grants, SMB share, firewall rule, verification and state save. Each step
 * pairs an action with an undo delegate, and the steps share local variables (stablePath,
 * targetPath, aclSnapshot), so later steps see values set by earlier ones. TransactionExecutor
 * runs the steps, and ToOperationResult turns its outcome into error codes and rollback details.
 */
using System.Linq;
using LanShareAssistant.Contracts;
using LanShareAssistant.Domain;
using LanShareAssistant.Application.Transactions;
using LanShareAssistant.Application.Validation;

namespace LanShareAssistant.Application.Shares
{
    public sealed class ShareRemovalCommand
    {
        public ManagedShare Share { get; set; }
        public string ConfirmationFingerprint { get; set; }
        public bool OtherSharesOnVolume { get; set; }
        public bool OtherManagedSharesExist { get; set; }
        public FirewallRuleSpec FirewallRule { get; set; }
    }

    public sealed class ShareRemovalImpact
    {
        public int SessionCount { get; set; }
        public int OpenFileCount { get; set; }
        public string Fingerprint { get; set; }
        /// <summary>
        /// True when anything is still connected: for example, 0 sessions and 2 open files gives
        /// true, and only 0 and 0 gives false.
        /// </summary>
        public bool RequiresConfirmation { get { return SessionCount != 0 || OpenFileCount != 0; } }
    }

    public sealed class ShareCoordinator
    {
        /// <summary>
        /// Gateways for volumes, file ACLs, SMB shares and the firewall, plus verifier, state store
        /// and journal; all are set once in the constructor.
        /// </summary>
        private readonly IVolumeGateway volumes; private readonly IFileSystemAclGateway fileAcls; private readonly ISmbShareGateway shares; private readonly IFirewallGateway firewall;
        private readonly IShareVerifier verifier; private readonly IStateStore stateStore; private readonly IRecoveryJournal journal;
        private readonly TargetPathValidator targetPaths;
        /// <summary>
        /// The public constructor uses the default validator built from the local Windows folders;
        /// the internal overload lets a different TargetPathValidator be supplied.
        /// </summary>
        public ShareCoordinator(IVolumeGateway volumes, IFileSystemAclGateway fileAcls, ISmbShareGateway shares, IFirewallGateway firewall, IShareVerifier verifier, IStateStore stateStore, IRecoveryJournal journal) : this(volumes, fileAcls, shares, firewall, verifier, stateStore, journal, CreateDefaultTargetValidator()) { }
        internal ShareCoordinator(IVolumeGateway volumes, IFileSystemAclGateway fileAcls, ISmbShareGateway shares, IFirewallGateway firewall, IShareVerifier verifier, IStateStore stateStore, IRecoveryJournal journal, TargetPathValidator targetPaths)
        {
            this.volumes = volumes; this.fileAcls = fileAcls; this.shares = shares; this.firewall = firewall; this.verifier = verifier; this.stateStore = stateStore; this.journal = journal; this.targetPaths = targetPaths;
        }

        public OperationResult Create(ShareCreateCommand command)
        {
            var validation = Validate(command); if (!validation.Succeeded) return validation;
            if (shares.Find(command.ShareName) != null) return OperationResult.Failure("SHARE_EXISTS", "同名 SMB 共享已存在。");
            var state = stateStore.Load();
            // A managed entry clashes on the same ShareId or on a share name that matches ignoring
            // case, so "Media" and "media" count as one.
            if (state.Shares.Any(item => item.ShareId == command.ShareId || item.ShareName.Equals(command.ShareName, System.StringComparison.OrdinalIgnoreCase))) return OperationResult.Failure("MANAGED_SHARE_EXISTS", "共享已在工具配置中存在。");
            // For a plain path the target is known now, so overlap is checked up front; for a
            // stable mount the path exists only after the mount step, so the check becomes a step.
            if (!command.UsesStableMount)
            {
                var overlap = CheckOverlap(command.TargetPath, state); if (!overlap.Succeeded) return overlap;
            }
            string stablePath = null; string targetPath = command.TargetPath; string aclSnapshot = null; ManagedShare managed = null;
            var steps = new System.Collections.Generic.List<TransactionStep>();
            if (command.UsesStableMount)
            {
                // The mount step sets stablePath and targetPath, which every later step's action
                // and undo reads through the closure.
                steps.Add(new TransactionStep("mount", () => { stablePath = volumes.EnsureStableMount(command.Volume).RequireValue(); targetPath = CombineStableTarget(stablePath, command.RelativePath); }, () =>
                {
                    // The undo removes the mount only if this call created it, so a mount that
                    // existed before survives a rollback.
                    if (!command.StableMountPreviouslyExisted) volumes.RemoveStableMount(command.Volume, stablePath).RequireSuccess();
                })); steps.Add(new TransactionStep("overlap", () => CheckOverlap(targetPath, state).RequireSuccess(), () => { }));
            }
            // The SDDL snapshot is taken before any grant, and the acl undo restores that snapshot
            // to the target.
            if (command.SupportsFileSystemAcls) steps.Add(new TransactionStep("acl", () => { aclSnapshot = fileAcls.CaptureSddl(targetPath); ApplyAssignments(command, targetPath, aclSnapshot); }, () => fileAcls.RestoreSddl(targetPath, aclSnapshot).RequireSuccess()));
            steps.Add(new TransactionStep("share", () => shares.Create(BuildShareRequest(command, targetPath)).RequireSuccess(), () => shares.Delete(command.ShareName).RequireSuccess()));
            // The undo deletes the firewall rule only when it did not exist before this command.
            steps.Add(new TransactionStep("firewall", () => firewall.Ensure(command.FirewallRule).RequireSuccess(), () => { if (!command.FirewallRulePreviouslyExisted) firewall.Delete(command.FirewallRule.Name).RequireSuccess(); }));
            steps.Add(new TransactionStep("verify", () => verifier.Verify(command.ShareName, targetPath).RequireSuccess(), () => { }));
            // If Save throws, the new entry is removed from the in-memory list before rethrowing,
            // so state matches the stored file; the undo removes entries by ShareId and saves
            // again.
            steps.Add(new TransactionStep("state-save", () => { managed = BuildManagedShare(command, targetPath); state.Shares.Add(managed); try { stateStore.Save(state); } catch (System.Exception) { state.Shares.Remove(managed); throw; } }, () => { state.Shares.RemoveAll(item => item.ShareId == command.ShareId); stateStore.Save(state); }));
            return ToOperationResult(new TransactionExecutor().Execute(System.Guid.NewGuid(), steps, journal));
        }

        private static OperationResult CheckOverlap(string targetPath, AppState state)
        {
            // Only entries with a non-blank StableTargetPath take part in the parent/child overlap
            // test.
            var conflicts = new ShareOverlapDetector().FindConflicts(targetPath, state.Shares.Where(item => !string.IsNullOrWhiteSpace(item.StableTargetPath)).Select(item => item.StableTargetPath));
            return conflicts.Count == 0 ? OperationResult.Success() : OperationResult.Failure("SHARE_PATH_OVERLAP", "共享目标与已有共享存在父子路径重叠。");
        }

        private void ApplyAssignments(ShareCreateCommand command, string targetPath, string snapshot)
        {
            try
            {
                // Each account is moved from AccessLevel.None to its requested level; any failure
                // jumps to the restore below.
                foreach (var assignment in command.Assignments)
                    fileAcls.ChangeManagedGrant(targetPath, new System.Security.Principal.SecurityIdentifier(assignment.AccountSid), AccessLevel.None, assignment.Access).RequireSuccess();
            }
            catch (System.Exception exception)
            {
                var restore = fileAcls.RestoreSddl(targetPath, snapshot);
                // When the restore also fails, both messages are combined into one exception;
                // otherwise the original exception is rethrown unchanged.
                if (!restore.Succeeded) throw new OperationFailedException("ACL_APPLY_AND_RESTORE_FAILED", exception.Message + "；ACL 恢复失败：" + restore.Message, true);
                throw;
            }
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure is returned, so a command with a bad
        /// SID and no firewall rule reports ACCOUNT_SID_INVALID.
        /// </summary>
        private OperationResult Validate(ShareCreateCommand command)
        {
            if (command == null) return OperationResult.Failure("COMMAND_REQUIRED", "共享创建请求不能为空。");
            if (command.ShareId == System.Guid.Empty || string.IsNullOrWhiteSpace(command.ShareName)) return OperationResult.Failure("SHARE_IDENTITY_REQUIRED", "共享 ID 和共享名不能为空。");
            // At least one assignment must grant ReadOnly or ReadWrite; a list that holds only
            // None entries is rejected.
            if (command.Assignments == null || !command.Assignments.Any(item => item.Access != AccessLevel.None)) return OperationResult.Failure("SHARE_ACCOUNT_REQUIRED", "至少需要一个可访问账号。");
            var sids = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var assignment in command.Assignments)
                {
                    if (assignment.Access != AccessLevel.None && assignment.Access != AccessLevel.ReadOnly && assignment.Access != AccessLevel.ReadWrite) return OperationResult.Failure("ACCESS_LEVEL_INVALID", "共享账号权限级别无效。");
                    // The SecurityIdentifier constructor throws ArgumentException on a malformed
                    // SID, which the catch below maps to ACCOUNT_SID_INVALID; duplicates are
                    // compared on the parsed Value, ignoring case.
                    var sid = new System.Security.Principal.SecurityIdentifier(assignment.AccountSid).Value;
                    if (!sids.Add(sid)) return OperationResult.Failure("DUPLICATE_ACCOUNT", "同一账号不能重复分配共享权限。");
                }
            }
            catch (System.ArgumentException) { return OperationResult.Failure("ACCOUNT_SID_INVALID", "共享账号 SID 格式无效。"); }
            if (command.FirewallRule == null) return OperationResult.Failure("FIREWALL_RULE_REQUIRED", "缺少专用防火墙规则。");
            // Protocol 6 is TCP; every field must match exactly, so a rule for port "445,139" or
            // for all profiles fails.
            if (command.FirewallRule.Protocol != 6 || command.FirewallRule.LocalPorts != "445" || command.FirewallRule.RemoteAddresses != "LocalSubnet" || command.FirewallRule.Profiles != FirewallProfiles.Private || command.FirewallRule.Direction != FirewallDirection.Inbound || command.FirewallRule.Action != FirewallAction.Allow || !command.FirewallRule.Enabled) return OperationResult.Failure("FIREWALL_SCOPE_REJECTED", "防火墙规则必须限定为专用网络、本地子网的 TCP 445 入站访问。");
            // The stable-mount branch returns here and never looks at TargetPath or the path
            // validator.
            if (command.UsesStableMount)
            {
                if (command.Volume == null) return OperationResult.Failure("VOLUME_REQUIRED", "USB 共享缺少卷身份。");
                try { ValidateRelativePath(command.RelativePath); }
                catch (System.ArgumentException exception) { return OperationResult.Failure("RELATIVE_PATH_INVALID", exception.Message); }
                // An empty relative path means the whole mounted volume is shared, which needs the
                // risk confirmation.
                if (string.IsNullOrEmpty(command.RelativePath) && !command.WholeVolumeConfirmed) return OperationResult.Failure("WHOLE_VOLUME_CONFIRMATION_REQUIRED", "共享整个分区前必须完成风险确认。");
                return OperationResult.Success();
            }
            if (string.IsNullOrWhiteSpace(command.TargetPath)) return OperationResult.Failure("TARGET_REQUIRED", "共享目标不能为空。");
            var targetValidation = targetPaths.Validate(command.TargetPath);
            if (!targetValidation.IsValid) return OperationResult.Failure("TARGET_PATH_UNSAFE", string.Join("；", targetValidation.Errors.ToArray()));
            if (targetValidation.RequiresRiskConfirmation && !command.WholeVolumeConfirmed) return OperationResult.Failure("WHOLE_VOLUME_CONFIRMATION_REQUIRED", "共享整个分区前必须完成风险确认。");
            return OperationResult.Success();
        }

        private static TargetPathValidator CreateDefaultTargetValidator()
        {
            var windows = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows);
            // The system drive root is taken from the Windows folder, and the Windows, Program
            // Files and common application data folders are passed as the second argument.
            return new TargetPathValidator(System.IO.Path.GetPathRoot(windows), new[] { windows, System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles), System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) });
        }

        private static void ValidateRelativePath(string relativePath)
        {
            if (string.IsNullOrEmpty(relativePath)) return;
            if (System.IO.Path.IsPathRooted(relativePath)) throw new System.ArgumentException("USB 子目录必须使用相对路径。");
            var parts = relativePath.Split(new[] { '\\', '/' }, System.StringSplitOptions.RemoveEmptyEntries);
            // Splitting on both separators and dropping empty entries means "a\\..\\b" and "a/./b"
            // are both rejected.
            if (parts.Any(part => part == "." || part == "..")) throw new System.ArgumentException("USB 子目录不能跳出稳定挂载点。");
            // The result is thrown away; the call is there only for the exceptions that malformed
            // paths raise, which Validate reports as RELATIVE_PATH_INVALID when they are
            // ArgumentException.
            System.IO.Path.GetFullPath(System.IO.Path.Combine(@"C:\safe-root", relativePath));
        }

        private static string CombineStableTarget(string stablePath, string relativePath)
        {
            if (string.IsNullOrEmpty(relativePath)) return stablePath;
            var root = System.IO.Path.GetFullPath(stablePath);
            var combined = System.IO.Path.GetFullPath(System.IO.Path.Combine(root, relativePath));
            // The root is compared with a trailing separator added: for root "X:\Mounts\V1" and
            // relative "Docs", "X:\Mounts\V1\Docs" passes, while a path resolving to
            // "X:\Mounts\V10" does not match the prefix.
            if (!combined.StartsWith(root.TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar, System.StringComparison.OrdinalIgnoreCase)) throw new OperationFailedException("RELATIVE_PATH_INVALID", "USB 子目录不能跳出稳定挂载点。");
            return combined;
        }

        internal static ShareCreateRequest BuildShareRequest(ShareCreateCommand command, string targetPath)
        {
            // The description always starts with a tag and the hyphenated GUID, for example
            // "LanShareAssistant:<guid> | Photos", or just the tag when Description is blank.
            var result = new ShareCreateRequest { ShareName = command.ShareName, TargetPath = targetPath, Description = "LanShareAssistant:" + command.ShareId.ToString("D") + (string.IsNullOrWhiteSpace(command.Description) ? string.Empty : " | " + command.Description) };
            foreach (var assignment in command.Assignments) result.Assignments.Add(new ShareAssignment { AccountSid = assignment.AccountSid, Access = assignment.Access });
            return result;
        }

        private static ManagedShare BuildManagedShare(ShareCreateCommand command, string targetPath)
        {
            // The resolved targetPath is stored as both StableTargetPath and
            // LastKnownAbsolutePath; CheckOverlap later compares new targets against
            // StableTargetPath.
            var result = new ManagedShare { ShareId = command.ShareId, ShareName = command.ShareName, Description = command.Description, Volume = command.Volume, RelativePath = command.RelativePath, StableTargetPath = targetPath, LastKnownAbsolutePath = targetPath };
            foreach (var assignment in command.Assignments) result.Assignments.Add(new ShareAssignment { AccountSid = assignment.AccountSid, Access = assignment.Access });
            return result;
        }

        internal static OperationResult ToOperationResult(TransactionOutcome outcome)
        {
            if (outcome.Succeeded) return OperationResult.Success();
            // The error code comes from OperationFailedException when the error is one, otherwise
            // it is TRANSACTION_FAILED; a missing error gives a generic message.
            var failure = outcome.Error as OperationFailedException;
            var result = OperationResult.Failure(failure == null ? "TRANSACTION_FAILED" : failure.ErrorCode, outcome.Error == null ? "事务失败。" : outcome.Error.Message);
            // Each rollback error becomes its own detail line after the main failure.
            foreach (var error in outcome.RollbackErrors) result.Details.Add("回滚失败：" + error.Message);
            return result;
        }
    }

    public sealed class ShareCreateCommand
    {
        /// <summary>
        /// Assignments starts as an empty list, but the setter can still replace it with null,
        /// which Validate rejects.
        /// </summary>
        public ShareCreateCommand() { Assignments = new System.Collections.Generic.List<ShareAssignment>(); }
        public System.Guid ShareId { get; set; }
        public string ShareName { get; set; }
        public string Description { get; set; }
        public string TargetPath { get; set; }
        public bool WholeVolumeConfirmed { get; set; }
        public bool UsesStableMount { get; set; }
        public bool StableMountPreviouslyExisted { get; set; }
        public VolumeIdentity Volume { get; set; }
        public string RelativePath { get; set; }
        public bool SupportsFileSystemAcls { get; set; }
        public System.Collections.Generic.IList<ShareAssignment> Assignments { get; set; }
        public FirewallRuleSpec FirewallRule { get; set; }
        public bool FirewallRulePreviouslyExisted { get; set; }
    }
}
