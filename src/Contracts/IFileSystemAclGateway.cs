/*
 * Declares ACL operations on a path: capture its SDDL, move one SID's grant from a previous to a
 * next access level, and restore a captured SDDL.
 */
using System.Security.Principal;
using LanShareAssistant.Domain;

namespace LanShareAssistant.Contracts
{
    public interface IFileSystemAclGateway
    {
        string CaptureSddl(string path);

        OperationResult ChangeManagedGrant(
            string path,
            SecurityIdentifier sid,
            AccessLevel previousAccess,
            AccessLevel nextAccess);

        OperationResult RestoreSddl(string path, string sddl);
    }
}
