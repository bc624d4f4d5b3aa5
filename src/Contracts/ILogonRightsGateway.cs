/*
 * Declares two per-SID logon-rights calls: one denies interactive and remote-interactive logon,
 * the other removes the tool's deny rights.
 */
using System.Security.Principal;
using LanShareAssistant.Domain;

namespace LanShareAssistant.Contracts
{
    public interface ILogonRightsGateway
    {
        OperationResult DenyInteractiveAndRemoteInteractive(SecurityIdentifier sid);
        OperationResult RemoveToolDenyRights(SecurityIdentifier sid);
    }
}
