/*
 * Declares SMB share operations by share name: find, list, create from a request, repoint to a
 * stable target path, delete, and change permissions given both the expected current assignments
 * and the next ones.
 */
using System.Collections.Generic;
using LanShareAssistant.Domain;

namespace LanShareAssistant.Contracts
{
    public interface ISmbShareGateway
    {
        SmbShareState Find(string shareName);
        IList<SmbShareState> List();
        OperationResult Create(ShareCreateRequest request);
        OperationResult UpdatePath(string shareName, string stableTargetPath);
        OperationResult ChangePermissions(
            string shareName,
            IList<ShareAssignment> expectedAssignments,
            IList<ShareAssignment> nextAssignments);

        OperationResult Delete(string shareName);
    }
}
