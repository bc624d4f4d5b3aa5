/*
 * Creates, lists, updates and deletes Windows SMB disk shares through the NetApi share functions,
 * and changes the matching NTFS folder grants through .NET access-control types. Share permissions
 * are built from account grants into a descriptor whose DACL starts with a full-control entry for
 * Administrators. The same builder later compares descriptors ACE by ACE to detect changes made
 * outside the tool. UpdatePath and ChangePermissions require the tool marker in the share remark,
 * write the change, re-read the share to verify it and put the prior value back if verification
 * fails. Folder grants are changed only when the account's explicit rules match what the tool last
 * wrote.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using LanShareAssistant.Application.Shares;
using LanShareAssistant.Contracts;
using LanShareAssistant.Domain;
using LanShareAssistant.Infrastructure.Native;

namespace LanShareAssistant.Infrastructure.Sharing
{
    /// <summary>
    /// Pairs an account SID with the access level to grant; Build skips any grant whose level is
    /// None.
    /// </summary>
    public sealed class ShareSecurityGrant
    {
        public SecurityIdentifier Sid { get; private set; }
        public AccessLevel Access { get; private set; }
        public ShareSecurityGrant(SecurityIdentifier sid, AccessLevel access)
        {
            Sid = sid;
            Access = access;
        }
    }

    /// <summary>
    /// One instance serves WindowsSmbShareGateway both for building the descriptor written to a
    /// share and for checking that a share's current descriptor still matches an expected one.
    /// </summary>
    public sealed class ShareSecurityDescriptorBuilder
    {
        public RawSecurityDescriptor Build(IEnumerable<ShareSecurityGrant> grants)
        {
            List<ShareSecurityGrant> list = new List<ShareSecurityGrant>(grants);
            // The capacity covers one ACE per grant plus the Administrators entry.
            RawAcl dacl = new RawAcl(GenericAcl.AclRevision, list.Count + 1);
            // Administrators is both owner and group and gets the first DACL entry with full
            // control, so a descriptor built from no grants still holds exactly one ACE.
            SecurityIdentifier owner = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            AddAllow(dacl, owner, ShareAccessMasks.FullControl);
            foreach (ShareSecurityGrant grant in list) if (grant.Access != AccessLevel.None)
            {
                // ReadOnly maps to the Read mask and any other non-None level maps to Change.
                // Example: grants (A, ReadOnly), (B, None), (C, another level) give three ACEs:
                // Administrators full control, A Read, C Change.
                int mask = grant.Access == AccessLevel.ReadOnly ? ShareAccessMasks.Read : ShareAccessMasks.Change;
                AddAllow(dacl, grant.Sid, mask);
            }
            // The descriptor has a DACL and no SACL; its binary form is later copied as one block
            // into unmanaged memory for the share API.
            return new RawSecurityDescriptor(ControlFlags.DiscretionaryAclPresent | ControlFlags.SelfRelative,
                owner, owner, null, dacl);
        }

        /// <summary>
        /// Inserting at dacl.Count appends, so ACEs stay in the order they were added, with
        /// Administrators first; each is a plain non-inherited allow entry.
        /// </summary>
        private static void AddAllow(RawAcl dacl, SecurityIdentifier sid, int accessMask)
        {
            dacl.InsertAce(dacl.Count, new CommonAce(AceFlags.None, AceQualifier.AccessAllowed,
                accessMask, sid, false, null));
        }

        /// <summary>
        /// True if any known ACE names the SID, whatever its type or mask.
        /// </summary>
        public bool HasSid(RawSecurityDescriptor descriptor, SecurityIdentifier sid)
        {
            foreach (GenericAce ace in descriptor.DiscretionaryAcl)
            {
                KnownAce known = ace as KnownAce;
                if (known != null && sid.Equals(known.SecurityIdentifier)) return true;
            }
            return false;
        }

        /// <summary>
        /// Every bit of mask must appear in a single ACE for the SID; extra bits are allowed and
        /// the ACE type is not checked. Example: a mask of bits X|Y matches an ACE granting X|Y|Z
        /// but not one granting only X.
        /// </summary>
        public bool HasMask(RawSecurityDescriptor descriptor, SecurityIdentifier sid, int mask)
        {
            foreach (GenericAce ace in descriptor.DiscretionaryAcl)
            {
                KnownAce known = ace as KnownAce;
                if (known != null && sid.Equals(known.SecurityIdentifier) &&
                    (known.AccessMask & mask) == mask) return true;
            }
            return false;
        }

        /// <summary>
        /// Compares only the DACLs; owner, group and control flags are ignored, and ACE order does
        /// not matter.
        /// </summary>
        internal bool Equivalent(RawSecurityDescriptor expected, RawSecurityDescriptor actual)
        {
            if (expected.DiscretionaryAcl.Count != actual.DiscretionaryAcl.Count) return false;
            foreach (GenericAce generic in expected.DiscretionaryAcl)
            {
                KnownAce e = generic as KnownAce;
                // An expected ACE that is not a KnownAce can never be matched, so the result is
                // false.
                if (e == null) return false;
                bool found = false;
                foreach (GenericAce candidate in actual.DiscretionaryAcl)
                {
                    KnownAce a = candidate as KnownAce;
                    // A match needs the same SID, the exact same mask, ACE type and flags. Each
                    // expected ACE is searched for across the whole actual DACL, so
                    // [Administrators, A] equals [A, Administrators].
                    if (a != null && e.SecurityIdentifier.Equals(a.SecurityIdentifier) &&
                        e.AccessMask == a.AccessMask && generic.AceType == candidate.AceType &&
                        generic.AceFlags == candidate.AceFlags) { found = true; break; }
                }
                if (!found) return false;
            }
            return true;
        }
    }

    public sealed class WindowsFileSystemAclGateway : IFileSystemAclGateway
    {
        /// <summary>
        /// Only the access section is captured, so RestoreSddl can later put the folder's access
        /// rules back on their own.
        /// </summary>
        public string CaptureSddl(string path)
        {
            DirectorySecurity security = System.IO.Directory.GetAccessControl(path,
                AccessControlSections.Access);
            return security.GetSecurityDescriptorSddlForm(AccessControlSections.Access);
        }

        public OperationResult ChangeManagedGrant(string path, SecurityIdentifier sid,
            AccessLevel previousAccess, AccessLevel nextAccess)
        {
            try
            {
                DirectorySecurity security = System.IO.Directory.GetAccessControl(path);
                // Only explicit rules are read (inherited ones are excluded), with identities as
                // SIDs so they compare directly with sid.
                AuthorizationRuleCollection rules = security.GetAccessRules(true, false,
                    typeof(SecurityIdentifier));
                List<FileSystemAccessRule> explicitRules = new List<FileSystemAccessRule>();
                foreach (FileSystemAccessRule item in rules) explicitRules.Add(item);
                FileSystemAccessRule existingManaged = null;
                // The ownership check runs before anything is changed; a conflict or drift returns
                // without writing.
                OperationResult evaluation = EvaluateExplicitRules(explicitRules, sid,
                    previousAccess, out existingManaged);
                if (!evaluation.Succeeded) return evaluation;
                if (existingManaged != null) security.RemoveAccessRuleSpecific(existingManaged);
                // A next level of None withdraws the grant: the old rule is removed and nothing
                // replaces it.
                if (nextAccess != AccessLevel.None) security.AddAccessRule(BuildRule(sid, nextAccess));
                // Nothing reaches the folder until this call. Any exception on the way, such as a
                // missing path or denied access, becomes NTFS_ACL_FAILED.
                System.IO.Directory.SetAccessControl(path, security);
                return OperationResult.Success();
            }
            catch (Exception ex) { return OperationResult.Failure("NTFS_ACL_FAILED", ex.Message); }
        }

        public OperationResult RestoreSddl(string path, string sddl)
        {
            try
            {
                DirectorySecurity security = System.IO.Directory.GetAccessControl(path);
                // Replaces the access section with the given SDDL, for example one returned
                // earlier by CaptureSddl.
                security.SetSecurityDescriptorSddlForm(sddl, AccessControlSections.Access);
                System.IO.Directory.SetAccessControl(path, security);
                return OperationResult.Success();
            }
            catch (Exception ex) { return OperationResult.Failure("NTFS_RESTORE_FAILED", ex.Message); }
        }

        /// <summary>
        /// Counts as present when an explicit allow rule for the SID holds at least the rights
        /// BuildRule would give, with the same inheritance and propagation. Example: for ReadOnly,
        /// a rule with Modify and Synchronize also matches, because Modify contains every
        /// ReadAndExecute bit.
        /// </summary>
        internal bool HasToolGrant(string path, SecurityIdentifier sid, AccessLevel access)
        {
            FileSystemAccessRule expected = BuildRule(sid, access);
            DirectorySecurity security = System.IO.Directory.GetAccessControl(path);
            AuthorizationRuleCollection rules = security.GetAccessRules(true, false,
                typeof(SecurityIdentifier));
            foreach (FileSystemAccessRule rule in rules)
                if (RuleMatches(rule, sid, access) ||
                    (sid.Equals(rule.IdentityReference) && rule.AccessControlType == AccessControlType.Allow &&
                    (rule.FileSystemRights & expected.FileSystemRights) == expected.FileSystemRights &&
                    rule.InheritanceFlags == expected.InheritanceFlags &&
                    rule.PropagationFlags == expected.PropagationFlags)) return true;
            return false;
        }

        internal static FileSystemAccessRule BuildRule(SecurityIdentifier sid, AccessLevel access)
        {
            // Every level other than ReadOnly, None included, gets Modify.
            FileSystemRights rights = access == AccessLevel.ReadOnly
                ? FileSystemRights.ReadAndExecute | FileSystemRights.Synchronize
                : FileSystemRights.Modify | FileSystemRights.Synchronize;
            // ContainerInherit and ObjectInherit with no propagation flags make the rule apply to
            // the folder, its subfolders and its files.
            return new FileSystemAccessRule(sid, rights,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow);
        }

        /// <summary>
        /// Exact match only: same SID, allow type, rights and inheritance as BuildRule produces.
        /// </summary>
        private static bool RuleMatches(FileSystemAccessRule rule, SecurityIdentifier sid, AccessLevel access)
        {
            FileSystemAccessRule expected = BuildRule(sid, access);
            return sid.Equals(rule.IdentityReference) && rule.AccessControlType == expected.AccessControlType &&
                   rule.FileSystemRights == expected.FileSystemRights &&
                   rule.InheritanceFlags == expected.InheritanceFlags &&
                   rule.PropagationFlags == expected.PropagationFlags;
        }

        /// <summary>
        /// Decides whether the explicit rules for sid are exactly what the tool last wrote;
        /// existingManaged is set to that rule so the caller can remove it.
        /// </summary>
        internal static OperationResult EvaluateExplicitRules(IList<FileSystemAccessRule> rules,
            SecurityIdentifier sid, AccessLevel previousAccess, out FileSystemAccessRule existingManaged)
        {
            existingManaged = null;
            int explicitCount = 0;
            foreach (FileSystemAccessRule rule in rules)
                if (sid.Equals(rule.IdentityReference))
                {
                    explicitCount++;
                    if (previousAccess != AccessLevel.None && RuleMatches(rule, sid, previousAccess))
                        existingManaged = rule;
                }
            // With no earlier tool grant, any explicit rule for the account belongs to someone
            // else, so it is a conflict.
            if (previousAccess == AccessLevel.None && explicitCount != 0)
                return OperationResult.Failure("ACL_CONFLICT",
                    "目标中已存在该账号的显式权限，不能判定为本工具权限。");
            // With an earlier grant there must be exactly one rule, and it must equal
            // BuildRule(previousAccess). Example: previous ReadOnly with one
            // ReadAndExecute|Synchronize rule succeeds; adding a deny rule, or widening that rule
            // to Modify, gives ACL_DRIFT.
            if (previousAccess != AccessLevel.None && (explicitCount != 1 || existingManaged == null))
                return OperationResult.Failure("ACL_DRIFT", "账号权限已被外部修改，请先复核差异。");
            return OperationResult.Success();
        }
    }

    public sealed class WindowsShareVerifier : IShareVerifier
    {
        private readonly ISmbShareGateway shares;
        public WindowsShareVerifier(ISmbShareGateway shares) { this.shares = shares; }
        public OperationResult Verify(string shareName, string targetPath)
        {
            SmbShareState state = shares.Find(shareName);
            if (state == null) return OperationResult.Failure("SHARE_VERIFY_FAILED", "无法读取创建后的 SMB 共享。");
            // Trailing backslashes and case are ignored, so "D:\Share\" and "d:\share" match.
            string actual = state.TargetPath.TrimEnd('\\');
            string expected = targetPath.TrimEnd('\\');
            if (!actual.Equals(expected, StringComparison.OrdinalIgnoreCase))
                return OperationResult.Failure("SHARE_VERIFY_FAILED", "SMB 共享目标与预期不一致。");
            return OperationResult.Success();
        }
    }

    public sealed class WindowsSmbShareGateway : ISmbShareGateway
    {
        /// <summary>
        /// Remarks of tool-created shares start with this prefix followed by a GUID; HasValidMarker
        /// checks the format.
        /// </summary>
        private const string MarkerPrefix = "LanShareAssistant:";
        /// <summary>
        /// Status returned by NetShareEnum when more entries remain; List keeps calling while it is
        /// returned.
        /// </summary>
        private const int ErrorMoreData = 234;
        /// <summary>
        /// Low-word share type value that List keeps and Create writes.
        /// </summary>
        private const int ShareTypeDisk = 0;
        private const int ShareMaximumUnlimited = -1;
        private readonly ShareSecurityDescriptorBuilder descriptors;
        public WindowsSmbShareGateway() { descriptors = new ShareSecurityDescriptorBuilder(); }

        public SmbShareState Find(string shareName)
        {
            IntPtr buffer = IntPtr.Zero;
            try
            {
                // Any nonzero status gives null, so callers cannot tell a missing share from
                // another read failure.
                int status = NetApiNative.NetShareGetInfo(null, shareName, 502, out buffer);
                if (status != 0) return null;
                NetApiNative.SHARE_INFO_502 info = ReadShareInfo(buffer);
                // ToState reads the descriptor while the buffer is still valid; the finally block
                // frees it afterwards.
                return ToState(info);
            }
            finally { if (buffer != IntPtr.Zero) NetApiNative.NetApiBufferFree(buffer); }
        }

        public IList<SmbShareState> List()
        {
            List<SmbShareState> states = new List<SmbShareState>();
            // The resume handle is updated by each call so that the next call continues where the
            // previous one stopped.
            int resume = 0;
            int status;
            do
            {
                IntPtr buffer = IntPtr.Zero;
                try
                {
                    int entries;
                    int total;
                    status = NetApiNative.NetShareEnum(null, 502, out buffer, NetApiNative.MAX_PREFERRED_LENGTH, out entries, out total, ref resume);
                    // A more-data status still delivers entries, so they are read before the loop
                    // repeats.
                    if (status != 0 && status != ErrorMoreData)
                        throw new Win32Exception(status, "枚举 SMB 共享失败。");
                    int size = Marshal.SizeOf(typeof(NetApiNative.SHARE_INFO_502));
                    for (int index = 0; index < entries; index++)
                    {
                        // Entries lie one after another, so the third entry starts at buffer + 2 ×
                        // size.
                        IntPtr item = new IntPtr(buffer.ToInt64() + index * size);
                        NetApiNative.SHARE_INFO_502 info = ReadShareInfo(item);
                        // Only the low 16 bits are compared, so flag bits in the high word do not
                        // hide a disk share; other share types are skipped.
                        if ((info.shi502_type & 0xFFFF) == ShareTypeDisk)
                            states.Add(ToState(info));
                    }
                }
                finally { if (buffer != IntPtr.Zero) NetApiNative.NetApiBufferFree(buffer); }
            } while (status == ErrorMoreData);
            return states;
        }

        public OperationResult Create(ShareCreateRequest request)
        {
            if (request == null) return OperationResult.Failure("REQUEST_REQUIRED", "共享请求不能为空。");
            // The marker is required up front so that later update, permission and delete calls
            // can recognise the share.
            if (!HasValidMarker(request.Description))
                return OperationResult.Failure("SHARE_MARKER_REQUIRED", "共享说明缺少有效的工具标记。");
            if (string.IsNullOrWhiteSpace(request.ShareName) || string.IsNullOrWhiteSpace(request.TargetPath))
                return OperationResult.Failure("SHARE_FIELDS_REQUIRED", "共享名和目标路径不能为空。");

            RawSecurityDescriptor descriptor;
            // For example, a malformed SID string makes the SecurityIdentifier constructor throw.
            try { descriptor = BuildDescriptor(request.Assignments); }
            catch (Exception ex) { return OperationResult.Failure("SHARE_ACL_INVALID", ex.Message); }

            byte[] data = new byte[descriptor.BinaryLength];
            descriptor.GetBinaryForm(data, 0);
            // SHARE_INFO_502 carries the descriptor as a pointer, so its bytes are copied into
            // unmanaged memory.
            IntPtr nativeDescriptor = Marshal.AllocHGlobal(data.Length);
            // True while a share exists that has neither been verified nor rolled back; the
            // finally block deletes it if an exception, for example from VerifyCreated, leaves it
            // set.
            bool added = false;
            try
            {
                Marshal.Copy(data, 0, nativeDescriptor, data.Length);
                NetApiNative.SHARE_INFO_502 info = new NetApiNative.SHARE_INFO_502
                {
                    shi502_netname = request.ShareName,
                    shi502_type = ShareTypeDisk,
                    shi502_remark = request.Description,
                    shi502_max_uses = ShareMaximumUnlimited,
                    shi502_path = request.TargetPath,
                    shi502_security_descriptor = nativeDescriptor
                };
                int parameterError;
                int status = NetApiNative.NetShareAdd(null, 502, ref info, out parameterError);
                // parameterError identifies the field the API rejected.
                if (status != 0) return Failure(status, "创建 SMB 共享失败。参数位置：" + parameterError);
                added = true;
                OperationResult verified = VerifyCreated(request, descriptor);
                if (verified.Succeeded) { added = false; return verified; }
                // A share that fails verification is deleted; if the delete fails, that is added
                // to the details of the verification failure that is still returned.
                int deleteStatus = NetApiNative.NetShareDel(null, request.ShareName, 0);
                if (deleteStatus != 0)
                    verified.Details.Add("验证失败且共享回滚失败：" +
                        new Win32Exception(deleteStatus).Message);
                // Cleared so the finally block does not try to delete the share a second time.
                added = false;
                return verified;
            }
            finally
            {
                // The managed copy and the unmanaged copy of the descriptor are zeroed before the
                // memory is freed.
                Array.Clear(data, 0, data.Length);
                for (int i = 0; i < descriptor.BinaryLength; i++)
                    Marshal.WriteByte(nativeDescriptor, i, 0);
                Marshal.FreeHGlobal(nativeDescriptor);
                if (added) NetApiNative.NetShareDel(null, request.ShareName, 0);
            }
        }

        public OperationResult UpdatePath(string shareName, string stableTargetPath)
        {
            IntPtr buffer = IntPtr.Zero;
            try
            {
                int status = NetApiNative.NetShareGetInfo(null, shareName, 502, out buffer);
                if (status != 0) return Failure(status, "读取 SMB 共享失败。");
                NetApiNative.SHARE_INFO_502 info = ReadShareInfo(buffer);
                if (!HasValidMarker(info.shi502_remark)) return OperationResult.Failure("NOT_TOOL_SHARE", "只能修改本工具创建的共享。");
                // The original path is kept so it can be written back if verification fails.
                string original = info.shi502_path;
                info.shi502_path = stableTargetPath;
                int parameterError;
                // info still points into buffer for its descriptor, so buffer stays alive until
                // the finally block, after both NetShareSetInfo calls.
                status = NetApiNative.NetShareSetInfo(null, shareName, 502, ref info, out parameterError);
                if (status != 0) return Failure(status, "更新 SMB 共享路径失败。参数位置：" + parameterError);
                OperationResult verified;
                try
                {
                    SmbShareState updated = Find(shareName);
                    if (updated != null && PathsEqual(updated.TargetPath, stableTargetPath))
                        return OperationResult.Success();
                    verified = OperationResult.Failure("SHARE_VERIFY_FAILED", "共享路径更新后验证失败。");
                }
                catch (Exception ex)
                {
                    verified = OperationResult.Failure("SHARE_VERIFY_FAILED",
                        "共享路径更新后验证失败：" + ex.Message);
                }
                // A mismatch or a verification exception restores the original path; a failed
                // restore is added to the details.
                info.shi502_path = original;
                status = NetApiNative.NetShareSetInfo(null, shareName, 502, ref info, out parameterError);
                if (status != 0)
                    verified.Details.Add("路径验证失败且原路径恢复失败：" +
                        new Win32Exception(status).Message);
                return verified;
            }
            finally { if (buffer != IntPtr.Zero) NetApiNative.NetApiBufferFree(buffer); }
        }

        /// <summary>
        /// Changes a share's permissions only if its current descriptor matches the one built from
        /// expectedAssignments; a mismatch stops the change so unknown entries are not overwritten.
        /// </summary>
        public OperationResult ChangePermissions(string shareName,
            IList<ShareAssignment> expectedAssignments, IList<ShareAssignment> nextAssignments)
        {
            RawSecurityDescriptor expected;
            RawSecurityDescriptor next;
            try
            {
                expected = BuildDescriptor(expectedAssignments);
                next = BuildDescriptor(nextAssignments);
            }
            catch (Exception ex) { return OperationResult.Failure("SHARE_ACL_INVALID", ex.Message); }

            byte[] nextData = new byte[next.BinaryLength];
            next.GetBinaryForm(nextData, 0);
            // One block is sized for the larger descriptor so it can hold next now and expected on
            // rollback. Example: next 60 bytes, expected 80 bytes, so 80 are allocated.
            int descriptorAllocation = Math.Max(next.BinaryLength, expected.BinaryLength);
            IntPtr nextNative = Marshal.AllocHGlobal(descriptorAllocation);
            IntPtr original = IntPtr.Zero;
            try
            {
                int fetchStatus = NetApiNative.NetShareGetInfo(null, shareName, 502, out original);
                if (fetchStatus != 0) return Failure(fetchStatus, "读取 SMB 共享失败。");
                NetApiNative.SHARE_INFO_502 info = ReadShareInfo(original);
                if (!HasValidMarker(info.shi502_remark))
                    return OperationResult.Failure("NOT_TOOL_SHARE", "只能修改本工具创建的共享。");
                RawSecurityDescriptor actual = ReadDescriptor(info.shi502_security_descriptor);
                // A share with no readable descriptor is treated as drift as well.
                if (actual == null || !descriptors.Equivalent(expected, actual))
                    return OperationResult.Failure("SHARE_ACL_DRIFT",
                        "SMB 共享权限已被其他工具修改。为避免覆盖未知权限，本次操作已停止。");

                Marshal.Copy(nextData, 0, nextNative, nextData.Length);
                // Only the descriptor pointer changes; name, path, remark and the other fields are
                // written back as read.
                info.shi502_security_descriptor = nextNative;
                int parameterError;
                int status = NetApiNative.NetShareSetInfo(null, shareName, 502, ref info, out parameterError);
                if (status != 0) return Failure(status, "更新 SMB 共享权限失败。参数位置：" + parameterError);

                OperationResult verified;
                try
                {
                    SmbShareState updated = Find(shareName);
                    if (updated == null || string.IsNullOrEmpty(updated.SecurityDescriptorSddl))
                        verified = OperationResult.Failure("SHARE_VERIFY_FAILED",
                            "共享权限更新后无法读取验证结果。");
                    else
                    {
                        // The written descriptor is read back through its SDDL and compared with
                        // next.
                        RawSecurityDescriptor actualAfter = new RawSecurityDescriptor(updated.SecurityDescriptorSddl);
                        verified = descriptors.Equivalent(next, actualAfter)
                            ? OperationResult.Success()
                            : OperationResult.Failure("SHARE_VERIFY_FAILED", "共享权限更新后验证不一致。");
                    }
                }
                catch (Exception ex)
                {
                    verified = OperationResult.Failure("SHARE_VERIFY_FAILED",
                        "共享权限更新后验证失败：" + ex.Message);
                }
                if (verified.Succeeded) return verified;

                // Rollback writes expected, which matched the share's descriptor at the drift
                // check.
                byte[] originalData = new byte[expected.BinaryLength];
                try
                {
                    expected.GetBinaryForm(originalData, 0);
                    // This fits because the block was allocated at the larger of the two lengths.
                    Marshal.Copy(originalData, 0, nextNative, originalData.Length);
                    info.shi502_security_descriptor = nextNative;
                    status = NetApiNative.NetShareSetInfo(null, shareName, 502, ref info, out parameterError);
                    if (status != 0)
                        verified.Details.Add("更新验证失败且原共享权限恢复失败：" +
                            new Win32Exception(status).Message);
                }
                finally { Array.Clear(originalData, 0, originalData.Length); }
                return verified;
            }
            finally
            {
                Array.Clear(nextData, 0, nextData.Length);
                // The whole allocation is zeroed, not just the length of the last descriptor
                // written.
                for (int i = 0; i < descriptorAllocation; i++)
                    Marshal.WriteByte(nextNative, i, 0);
                Marshal.FreeHGlobal(nextNative);
                // The original buffer is freed last because info pointed into it for every
                // NetShareSetInfo call.
                if (original != IntPtr.Zero) NetApiNative.NetApiBufferFree(original);
            }
        }

        public OperationResult Delete(string shareName)
        {
            // Because Find returns null on any read error, every failure to read the share is
            // reported as not found.
            SmbShareState state = Find(shareName);
            if (state == null) return OperationResult.Failure("SHARE_NOT_FOUND", "找不到 SMB 共享。");
            if (!HasValidMarker(state.Description))
                return OperationResult.Failure("NOT_TOOL_SHARE", "只能删除本工具创建的共享。");
            int status = NetApiNative.NetShareDel(null, shareName, 0);
            if (status != 0) return Failure(status, "删除 SMB 共享失败。");
            return OperationResult.Success();
        }

        /// <summary>
        /// The path is compared loosely, the description exactly, and the descriptor by DACL only,
        /// through Equivalent.
        /// </summary>
        private OperationResult VerifyCreated(ShareCreateRequest request, RawSecurityDescriptor expectedDescriptor)
        {
            SmbShareState state = Find(request.ShareName);
            if (state == null) return OperationResult.Failure("SHARE_VERIFY_FAILED", "创建后无法读取共享。");
            if (!PathsEqual(state.TargetPath, request.TargetPath) ||
                !string.Equals(state.Description, request.Description, StringComparison.Ordinal))
                return OperationResult.Failure("SHARE_VERIFY_FAILED", "创建后的路径或说明不一致。");
            if (string.IsNullOrEmpty(state.SecurityDescriptorSddl))
                return OperationResult.Failure("SHARE_VERIFY_FAILED", "创建后无法读取共享权限。");
            RawSecurityDescriptor actual = new RawSecurityDescriptor(state.SecurityDescriptorSddl);
            if (!descriptors.Equivalent(expectedDescriptor, actual))
                return OperationResult.Failure("SHARE_VERIFY_FAILED", "创建后的共享权限不一致。");
            return OperationResult.Success();
        }

        private RawSecurityDescriptor BuildDescriptor(IList<ShareAssignment> assignments)
        {
            List<ShareSecurityGrant> grants = new List<ShareSecurityGrant>();
            // Null assignments give an empty grant list and so a descriptor with only the
            // Administrators entry.
            if (assignments != null)
                foreach (ShareAssignment assignment in assignments)
                    grants.Add(new ShareSecurityGrant(new SecurityIdentifier(assignment.AccountSid), assignment.Access));
            return descriptors.Build(grants);
        }

        private static SmbShareState ToState(NetApiNative.SHARE_INFO_502 info)
        {
            RawSecurityDescriptor descriptor = ReadDescriptor(info.shi502_security_descriptor);
            return new SmbShareState
            {
                ShareName = info.shi502_netname,
                TargetPath = info.shi502_path,
                Description = info.shi502_remark,
                CurrentUses = info.shi502_current_uses,
                SecurityDescriptorSddl = descriptor == null ? null :
                    descriptor.GetSddlForm(AccessControlSections.Access | AccessControlSections.Owner |
                                           AccessControlSections.Group)
            };
        }

        private static RawSecurityDescriptor ReadDescriptor(IntPtr pointer)
        {
            if (pointer == IntPtr.Zero) return null;
            // The length is read from the descriptor itself; a non-positive result is treated as
            // no descriptor.
            int length = NetApiNative.GetSecurityDescriptorLength(pointer);
            if (length <= 0) return null;
            byte[] data = new byte[length];
            Marshal.Copy(pointer, data, 0, length);
            // The temporary byte copy is cleared once it has been parsed.
            try { return new RawSecurityDescriptor(data, 0); }
            finally { Array.Clear(data, 0, data.Length); }
        }

        private static NetApiNative.SHARE_INFO_502 ReadShareInfo(IntPtr pointer)
        {
            return (NetApiNative.SHARE_INFO_502)Marshal.PtrToStructure(
                pointer, typeof(NetApiNative.SHARE_INFO_502));
        }

        /// <summary>
        /// Accepts the prefix followed by a 36-character GUID that Guid.TryParse accepts, then
        /// either nothing or ':', ' ' or '|' with anything after. Example: prefix + GUID + "|Docs"
        /// passes, prefix + GUID + "x" fails, and a shorter identifier fails.
        /// </summary>
        internal static bool HasValidMarker(string description)
        {
            if (string.IsNullOrEmpty(description) || !description.StartsWith(MarkerPrefix, StringComparison.Ordinal)) return false;
            string idText = description.Substring(MarkerPrefix.Length);
            if (idText.Length < 36) return false;
            if (idText.Length > 36 && idText[36] != ':' && idText[36] != ' ' && idText[36] != '|') return false;
            string guidText = idText.Substring(0, 36);
            Guid value;
            return Guid.TryParse(guidText, out value);
        }

        private static bool PathsEqual(string left, string right)
        {
            // Two nulls are equal; a null and a non-null are not.
            if (left == null || right == null) return left == right;
            string normalized = left.TrimEnd('\\');
            return string.Equals(normalized, right.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        }

        private static OperationResult Failure(int status, string context)
        {
            // Example: status 5 gives code "WIN32_5" and appends the system message to the
            // context.
            return OperationResult.Failure("WIN32_" + status, context + " " + new Win32Exception(status).Message);
        }
    }
}
