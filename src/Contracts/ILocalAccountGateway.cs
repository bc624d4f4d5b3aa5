/*
 * Declares local account operations: create an account from a user name, display name and
 * char-array password, then enable, disable, reset the password of, delete or look up an account
 * by SID.
 */
using System.Security.Principal;
using LanShareAssistant.Domain;

namespace LanShareAssistant.Contracts
{
    public interface ILocalAccountGateway
    {
        OperationResult<ManagedAccount> Create(
            string userName,
            string displayName,
            char[] password);

        OperationResult Enable(SecurityIdentifier sid);
        OperationResult Disable(SecurityIdentifier sid);
        OperationResult ResetPassword(SecurityIdentifier sid, char[] password);
        OperationResult Delete(SecurityIdentifier sid);
        ManagedAccount FindBySid(SecurityIdentifier sid);
    }
}
