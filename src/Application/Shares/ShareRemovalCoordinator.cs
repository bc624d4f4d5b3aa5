/*
 * Deletes a share recorded in the app state and undoes the related host configuration as a
 * journaled transaction. Remove first requires the share to match the loaded state by both id and
 * name. It then asks the impact probe whether connections or open files remain; when confirmation
 * is needed, the caller must pass back the probe's fingerprint. The ordered steps delete the
 * share, strip managed file ACL grants, remove the stable mount, delete the firewall rule and
 * finally save the state without the share; the middle three are conditional. TransactionExecutor
 * compensates applied steps in reverse, so a late failure restores the firewall, mount and ACLs
 * before recreating the share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanShareAssistant.Application.Transactions;
using LanShareAssistant.Contracts;
using LanShareAssistant.Domain;

namespace LanShareAssistant.Application.Shares
{
    public sealed class ShareRemovalCoordinator
    {
        private readonly ISmbShareGateway shares;
        private readonly IFileSystemAclGateway fileAcls;
        private readonly IVolumeGateway volumes;
        private readonly IFirewallGateway firewall;
        private readonly IStateStore stateStore;
        private readonly IShareImpactProbe impactProbe;
        private readonly IRecoveryJournal journal;

        public ShareRemovalCoordinator(ISmbShareGateway shares, IFileSystemAclGateway fileAcls,
            IVolumeGateway volumes, IFirewallGateway firewall, IStateStore stateStore,
            IShareImpactProbe impactProbe, IRecoveryJournal journal)
        {
            this.shares = shares;
            this.fileAcls = fileAcls;
            this.volumes = volumes;
            this.firewall = firewall;
            this.stateStore = stateStore;
            this.impactProbe = impactProbe;
            this.journal = journal;
        }

        public OperationResult Remove(ShareRemovalCommand command)
        {
            if (command == null || command.Share == null)
                return OperationResult.Failure("SHARE_REQUIRED", "待删除共享不能为空。");
            ManagedShare share = command.Share;
            AppState state = stateStore.Load();
            ManagedShare configured = state.Shares.FirstOrDefault(item => item.ShareId == share.ShareId &&
                item.ShareName.Equals(share.ShareName, StringComparison.OrdinalIgnoreCase));
            if (configured == null)
                return OperationResult.Failure("NOT_TOOL_SHARE", "共享不在本工具配置中。");
            // The fingerprint must match exactly (ordinal, case-sensitive). When
            // RequiresConfirmation is false, the supplied fingerprint is ignored.
            Domain.OperationResult<ShareRemovalImpact> impact = impactProbe.Assess(share.ShareName, share.StableTargetPath);
            if (!impact.Succeeded)
                return OperationResult.Failure(impact.ErrorCode, impact.Message);
            if (impact.Value.RequiresConfirmation && !string.Equals(impact.Value.Fingerprint, command.ConfirmationFingerprint, StringComparison.Ordinal))
                return OperationResult.Failure("IMPACT_CONFIRMATION_REQUIRED", "当前仍有连接或打开文件，请确认影响后重试。");

            // The acl-delete step sets this snapshot when it applies, and its compensation reads
            // it later.
            string aclSnapshot = null;
            List<TransactionStep> steps = new List<TransactionStep>();
            // Deletion comes first; compensation recreates the share from BuildRestoreRequest with
            // the saved assignments and description.
            steps.Add(new TransactionStep("share-delete",
                () => shares.Delete(share.ShareName).RequireSuccess(),
                () => shares.Create(BuildRestoreRequest(share)).RequireSuccess()));
            // Skipped when there are no grants to remove or when the volume is FAT-family.
            if (share.Assignments.Count != 0 && SupportsFileSystemAcls(share))
                steps.Add(new TransactionStep("acl-delete", delegate
                {
                    aclSnapshot = fileAcls.CaptureSddl(share.StableTargetPath);
                    RemoveAssignments(share, aclSnapshot);
                }, delegate { fileAcls.RestoreSddl(share.StableTargetPath, aclSnapshot).RequireSuccess(); }));
            // The mount is removed only when the caller reports no other share on the volume and a
            // stable mount path is recorded. Compensation re-creates it and requires a value back.
            if (!command.OtherSharesOnVolume && share.Volume != null && !string.IsNullOrEmpty(share.Volume.StableMountPath))
                steps.Add(new TransactionStep("mount-delete",
                    () => volumes.RemoveStableMount(share.Volume, share.Volume.StableMountPath).RequireSuccess(),
                    () => volumes.EnsureStableMount(share.Volume).RequireValue()));
            // The firewall rule is deleted only when no other managed share exists; compensation
            // re-ensures the same rule object.
            if (!command.OtherManagedSharesExist && command.FirewallRule != null)
                steps.Add(new TransactionStep("firewall-delete",
                    () => firewall.Delete(command.FirewallRule.Name).RequireSuccess(),
                    () => firewall.Ensure(command.FirewallRule).RequireSuccess()));
            steps.Add(new TransactionStep("state-save",
                delegate
                {
                    // The share is dropped from memory before saving and re-added if the save
                    // throws, so the loaded state matches the file when rollback begins.
                    state.Shares.Remove(configured);
                    try { stateStore.Save(state); }
                    catch (Exception) { state.Shares.Add(configured); throw; }
                },
                delegate
                {
                    // The presence check keeps the share from being listed twice if it is already
                    // in the state.
                    if (!state.Shares.Any(item => item.ShareId == configured.ShareId))
                        state.Shares.Add(configured);
                    stateStore.Save(state);
                }));
            return ShareCoordinator.ToOperationResult(new TransactionExecutor().Execute(Guid.NewGuid(), steps, journal));
        }

        /// <summary>
        /// Sets each assignment's grant on the target path to None. On any failure it restores the
        /// snapshot itself, because the executor does not compensate a partially applied step. If
        /// that restore fails, it throws an exception flagged true so the journal entry stays
        /// incomplete.
        /// </summary>
        private void RemoveAssignments(ManagedShare share, string snapshot)
        {
            try
            {
                foreach (ShareAssignment assignment in share.Assignments)
                    fileAcls.ChangeManagedGrant(share.StableTargetPath, new System.Security.Principal.SecurityIdentifier(assignment.AccountSid),
                        assignment.Access, AccessLevel.None).RequireSuccess();
            }
            catch (Exception exception)
            {
                OperationResult restore = fileAcls.RestoreSddl(share.StableTargetPath, snapshot);
                if (!restore.Succeeded)
                    throw new OperationFailedException("ACL_REMOVE_AND_RESTORE_FAILED",
                        exception.Message + "；ACL 恢复失败：" + restore.Message, true);
                throw;
            }
        }

        /// <summary>
        /// The description is "LanShareAssistant:" plus the id in hyphenated D format, followed by
        /// " | " and the stored description when that is not blank; for example a description
        /// "Photos" yields "LanShareAssistant:&lt;id&gt; | Photos".
        /// </summary>
        private static ShareCreateRequest BuildRestoreRequest(ManagedShare share)
        {
            ShareCreateRequest request = new ShareCreateRequest
            {
                ShareName = share.ShareName,
                TargetPath = share.StableTargetPath,
                Description = "LanShareAssistant:" + share.ShareId.ToString("D") +
                    (string.IsNullOrWhiteSpace(share.Description) ? string.Empty : " | " + share.Description)
            };
            foreach (ShareAssignment item in share.Assignments)
                request.Assignments.Add(new ShareAssignment { AccountSid = item.AccountSid, Access = item.Access });
            return request;
        }

        /// <summary>
        /// This test differs from the permission coordinator's: here any file system other than
        /// FAT, FAT32 or exFAT counts as supporting ACLs, as do a missing volume and an empty name.
        /// </summary>
        private static bool SupportsFileSystemAcls(ManagedShare share)
        {
            return share.Volume == null || string.IsNullOrEmpty(share.Volume.FileSystem) ||
                !share.Volume.FileSystem.Equals("FAT", StringComparison.OrdinalIgnoreCase) &&
                !share.Volume.FileSystem.Equals("FAT32", StringComparison.OrdinalIgnoreCase) &&
                !share.Volume.FileSystem.Equals("exFAT", StringComparison.OrdinalIgnoreCase);
        }
    }
}
