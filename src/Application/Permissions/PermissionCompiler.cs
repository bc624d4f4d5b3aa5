/*
 * Turns a requested AccessLevel into a share right and optional file-system rights. None gives no
 * share right and no file rights, ReadOnly gives Read with ReadAndExecute, and any other level
 * gives Change with Modify. When ACLs are not supported, file rights are null and the plan is
 * flagged as reduced isolation, even for None.
 */
using System.Security.AccessControl;
using LanShareAssistant.Domain;

namespace LanShareAssistant.Application.Permissions
{
    public sealed class PermissionPlan
    {
        public ShareRight ShareRight { get; private set; }
        public FileSystemRights? FileSystemRights { get; private set; }
        public bool IsReducedIsolation { get; private set; }

        public PermissionPlan(
            ShareRight shareRight, FileSystemRights? fileSystemRights, bool reducedIsolation)
        {
            ShareRight = shareRight;
            FileSystemRights = fileSystemRights;
            IsReducedIsolation = reducedIsolation;
        }
    }

    public sealed class PermissionCompiler
    {
        public PermissionPlan Compile(AccessLevel access, bool supportsAcls)
        {
            if (access == AccessLevel.None)
            {
                return new PermissionPlan(ShareRight.None, null, !supportsAcls);
            }
            ShareRight right = access == AccessLevel.ReadOnly ? ShareRight.Read : ShareRight.Change;
            FileSystemRights rights = access == AccessLevel.ReadOnly
                ? FileSystemRights.ReadAndExecute
                : FileSystemRights.Modify;
            return new PermissionPlan(right, supportsAcls ? (FileSystemRights?)rights : null, !supportsAcls);
        }
    }
}
