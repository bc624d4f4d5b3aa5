// Stand-in for Windows: NTFS folder ACLs (Directory.Get/SetAccessControl), answering as
// WindowsFileSystemAclGateway does, against the tool's explicit grants per folder in host.json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text.RegularExpressions;
using LanShareAssistant.Contracts;
using LanShareAssistant.Domain;

namespace LanShareAssistant.StandIn
{
    public sealed class StandInFileSystemAclGateway : IFileSystemAclGateway
    {
        private const string ReadOnlyMask = "0x1200a9";
        private const string ReadWriteMask = "0x1301bf";
        /// <summary>
        /// Only a DACL made of inheritable allow entries with one of these two masks parses. Any
        /// other SDDL, such as one with an owner or a deny entry, which Windows would apply, makes
        /// RestoreSddl fail with NTFS_RESTORE_FAILED.
        /// </summary>
        private static readonly Regex Sddl = new Regex(@"^D:(\(A;OICI;(?<mask>0x1200a9|0x1301bf);;;(?<sid>S-[0-9-]+)\))*$", RegexOptions.IgnoreCase);
        private readonly StandInHost host;

        public StandInFileSystemAclGateway(StandInHost host) { this.host = host; }

        public string CaptureSddl(string path)
        {
            return "D:" + string.Concat(Grants(host.Read(), path).Select(grant => "(A;OICI;" +
                (grant.Access == AccessLevel.ReadOnly ? ReadOnlyMask : ReadWriteMask) + ";;;" + grant.AccountSid + ")"));
        }

        public OperationResult ChangeManagedGrant(string path, SecurityIdentifier sid,
            AccessLevel previousAccess, AccessLevel nextAccess)
        {
            try
            {
                return host.Change(state =>
                {
                    List<ShareAssignment> grants = Grants(state, path);
                    List<ShareAssignment> explicitRules = grants.Where(grant => string.Equals(grant.AccountSid, sid.Value, StringComparison.OrdinalIgnoreCase)).ToList();
                    ShareAssignment existingManaged = previousAccess == AccessLevel.None ? null
                        : explicitRules.FirstOrDefault(grant => grant.Access == previousAccess);
                    if (previousAccess == AccessLevel.None && explicitRules.Count != 0)
                        return OperationResult.Failure("ACL_CONFLICT",
                            "目标中已存在该账号的显式权限，不能判定为本工具权限。");
                    if (previousAccess != AccessLevel.None && (explicitRules.Count != 1 || existingManaged == null))
                        return OperationResult.Failure("ACL_DRIFT", "账号权限已被外部修改，请先复核差异。");
                    if (existingManaged != null) grants.Remove(existingManaged);
                    if (nextAccess != AccessLevel.None) grants.Add(new ShareAssignment { AccountSid = sid.Value, Access = nextAccess });
                    return OperationResult.Success();
                });
            }
            catch (Exception ex) { return OperationResult.Failure("NTFS_ACL_FAILED", ex.Message); }
        }

        public OperationResult RestoreSddl(string path, string sddl)
        {
            try
            {
                return host.Change(state =>
                {
                    List<ShareAssignment> grants = Grants(state, path);
                    Match match = Sddl.Match(sddl);
                    if (!match.Success) throw new ArgumentException("安全描述符对象的 SDDL 形式无效。");
                    grants.Clear();
                    for (int index = 0; index < match.Groups["sid"].Captures.Count; index++)
                        grants.Add(new ShareAssignment
                        {
                            AccountSid = match.Groups["sid"].Captures[index].Value,
                            Access = match.Groups["mask"].Captures[index].Value.Equals(ReadOnlyMask, StringComparison.OrdinalIgnoreCase)
                                ? AccessLevel.ReadOnly : AccessLevel.ReadWrite
                        });
                    return OperationResult.Success();
                });
            }
            catch (Exception ex) { return OperationResult.Failure("NTFS_RESTORE_FAILED", ex.Message); }
        }

        private static List<ShareAssignment> Grants(HostState state, string path)
        {
            string fullPath = Path.GetFullPath(path);
            if (!Directory.Exists(fullPath)) throw new DirectoryNotFoundException(fullPath);
            string key = Key(fullPath);
            // Folders are matched by full path, with trailing separators trimmed, and compared
            // case-sensitively; NTFS paths on Windows ignore case.
            HostAcl acl = state.Acls.FirstOrDefault(item => string.Equals(Key(item.Path), key, StringComparison.Ordinal));
            if (acl == null) state.Acls.Add(acl = new HostAcl { Path = key });
            if (acl.Grants == null) acl.Grants = new List<ShareAssignment>();
            return acl.Grants;
        }

        private static string Key(string path)
        {
            string full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
            return full.Length == 0 ? Path.DirectorySeparatorChar.ToString() : full;
        }
    }
}
