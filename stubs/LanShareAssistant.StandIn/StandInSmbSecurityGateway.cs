// Stand-in for Windows: the SMB server's sessions with dialect and signing (MSFT_SmbSession),
// answering as WindowsSmbSecurityGateway does, against the host state in host.json.
using System.Collections.Generic;
using LanShareAssistant.Application.Monitoring;
using LanShareAssistant.Contracts;
using LanShareAssistant.Domain;

namespace LanShareAssistant.StandIn
{
    public sealed class StandInSmbSecurityGateway : ISmbSecurityGateway
    {
        private readonly StandInHost host;

        public StandInSmbSecurityGateway(StandInHost host) { this.host = host; }

        public CollectorResult<IList<SessionState>> ListSessions()
        {
            return host.Collect<IList<SessionState>>(state => state.Sessions, "SMB_CIM_INVALID", "SMB 安全会话数据无效：");
        }
    }
}
