// Stand-in for Windows: logon rights in the local security policy (advapi32 LSA), answering as
// WindowsLogonRightsGateway does, against the host state in host.json: LogonDenials holds the SIDs
// that have SeDenyInteractiveLogonRight and SeDenyRemoteInteractiveLogonRight.
using System;
using System.Security.Principal;
using LanShareAssistant.Contracts;
using LanShareAssistant.Domain;

namespace LanShareAssistant.StandIn
{
    public sealed class StandInLogonRightsGateway : ILogonRightsGateway
    {
        private readonly StandInHost host;

        public StandInLogonRightsGateway(StandInHost host)
        {
            this.host = host;
        }

        public OperationResult DenyInteractiveAndRemoteInteractive(SecurityIdentifier sid)
        {
            if (sid == null) return OperationResult.Failure("SID_REQUIRED", "账号 SID 不能为空。");
            return host.Change(state =>
            {
                if (!state.LogonDenials.Exists(value => string.Equals(value, sid.Value, StringComparison.OrdinalIgnoreCase))) state.LogonDenials.Add(sid.Value);
                return OperationResult.Success();
            });
        }

        public OperationResult RemoveToolDenyRights(SecurityIdentifier sid)
        {
            if (sid == null) return OperationResult.Failure("SID_REQUIRED", "账号 SID 不能为空。");
            // LsaRemoveAccountRights on a SID holding no rights: STATUS_OBJECT_NAME_NOT_FOUND, i.e. ERROR_FILE_NOT_FOUND 2.
            return host.Change(state => state.LogonDenials.RemoveAll(value => string.Equals(value, sid.Value, StringComparison.OrdinalIgnoreCase)) > 0
                ? OperationResult.Success()
                : OperationResult.Failure("WIN32_2", "移除登录限制失败。 系统找不到指定的文件。"));
        }
    }
}
