/*
 * Creates a state directory and restricts it to LocalSystem and Administrators. Ensure refuses a
 * path if the directory or any ancestor is a reparse point. It also refuses an existing directory
 * whose owner is not SYSTEM, Administrators or the current user. It then creates the directory and
 * checks the path again. Next it makes Administrators the owner and replaces the DACL with two
 * full-control allow rules and no inherited entries. Finally it reads the ACL back to confirm
 * exactly that state.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace LanShareAssistant.Infrastructure.Storage
{
    public sealed class StateDirectorySecurity
    {
        public void Ensure(string path)
        {
            if (String.IsNullOrWhiteSpace(path)) throw new ArgumentException("状态目录不能为空。", "path");
            // Checked before creation, so nothing is created through a junction or symbolic link.
            ValidatePath(path, ReadAttributes);
            if (Directory.Exists(path))
            {
                SecurityIdentifier existingOwner = (SecurityIdentifier)Directory.GetAccessControl(path).GetOwner(typeof(SecurityIdentifier));
                if (!IsTrustedOwner(existingOwner, WindowsIdentity.GetCurrent().User))
                    throw new InvalidOperationException("状态目录所有者不可信，请由管理员检查后恢复目录所有权。");
            }
            Directory.CreateDirectory(path);
            // Checked again after creation, because the path could have changed between the first
            // check and CreateDirectory.
            ValidatePath(path, ReadAttributes);
            SecurityIdentifier system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            SecurityIdentifier admins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            DirectorySecurity security = new DirectorySecurity();
            security.SetOwner(admins);
            // Marks the DACL protected and discards inherited entries, so only the two rules added
            // below apply.
            security.SetAccessRuleProtection(true, false);
            security.AddAccessRule(Rule(system));
            security.AddAccessRule(Rule(admins));
            Directory.SetAccessControl(path, security);
            if (!admins.Equals(Directory.GetAccessControl(path).GetOwner(typeof(SecurityIdentifier))))
                throw new InvalidOperationException("状态目录所有者验证失败。");
            // Reads explicit rules only. Each must be an Allow rule with full FullControl for
            // SYSTEM or Administrators, and any other entry throws.
            AuthorizationRuleCollection rules = Directory.GetAccessControl(path).GetAccessRules(true, false, typeof(SecurityIdentifier));
            bool foundSystem = false;
            bool foundAdmins = false;
            int count = 0;
            foreach (FileSystemAccessRule rule in rules)
            {
                count++;
                if (rule.AccessControlType != AccessControlType.Allow || (rule.FileSystemRights & FileSystemRights.FullControl) != FileSystemRights.FullControl)
                    throw new InvalidOperationException("状态目录 DACL 验证失败。");
                if (system.Equals(rule.IdentityReference)) foundSystem = true;
                else if (admins.Equals(rule.IdentityReference)) foundAdmins = true;
                else throw new InvalidOperationException("状态目录包含未知显式权限。");
            }
            // Requiring exactly two rules rejects a duplicate, such as a second SYSTEM entry, even
            // when both flags are set.
            if (!foundSystem || !foundAdmins || count != 2) throw new InvalidOperationException("状态目录 DACL 验证失败。");
        }

        /// <summary>
        /// A null owner is untrusted. Otherwise SYSTEM, Administrators or the current user are
        /// accepted.
        /// </summary>
        internal static bool IsTrustedOwner(SecurityIdentifier owner, SecurityIdentifier currentUser)
        {
            return owner != null && (owner.IsWellKnown(WellKnownSidType.LocalSystemSid)
                || owner.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid)
                || owner.Equals(currentUser));
        }

        /// <summary>
        /// Walks from the full path up to the root, calling attributes on each level. A null result
        /// means the entry does not exist and is accepted; a reparse point throws. Example: C:\A\B
        /// checks C:\A\B, then C:\A, then C:\. The walk ends when the parent comes back null, empty
        /// or unchanged.
        /// </summary>
        internal static void ValidatePath(string path, Func<string, FileAttributes?> attributes)
        {
            string current = Path.GetFullPath(path);
            while (!String.IsNullOrEmpty(current))
            {
                FileAttributes? found = attributes(current);
                if (found.HasValue && (found.Value & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidOperationException("状态目录及其父目录不能是目录联接或符号链接。");
                string parent = Path.GetDirectoryName(current.TrimEnd(Path.DirectorySeparatorChar));
                if (String.Equals(current, parent, StringComparison.OrdinalIgnoreCase)) return;
                current = parent;
            }
        }

        /// <summary>
        /// A missing file or directory gives null, so ValidatePath can check paths that do not
        /// exist yet. Other errors propagate.
        /// </summary>
        private static FileAttributes? ReadAttributes(string path)
        {
            try { return File.GetAttributes(path); }
            catch (FileNotFoundException) { return null; }
            catch (DirectoryNotFoundException) { return null; }
        }

        /// <summary>
        /// FullControl that applies to the directory itself and is inherited by its subdirectories
        /// and files.
        /// </summary>
        private static FileSystemAccessRule Rule(SecurityIdentifier sid)
        {
            return new FileSystemAccessRule(sid, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow);
        }
    }
}
