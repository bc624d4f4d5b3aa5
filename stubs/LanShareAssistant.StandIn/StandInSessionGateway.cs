// Stand-in for Windows: the SMB server's sessions (NetSessionEnum / NetSessionDel), answering as
// WindowsSessionGateway does, against the host state in host.json.
using System.Collections.Generic;
using System.Linq;
using LanShareAssistant.Application.Monitoring;
using LanShareAssistant.Contracts;
using LanShareAssistant.Domain;

namespace LanShareAssistant.StandIn
{
    public sealed class StandInSessionGateway : ISessionGateway
    {
        private readonly StandInHost host;

        public StandInSessionGateway(StandInHost host) { this.host = host; }

        public CollectorResult<IList<SessionState>> List()
        {
            return CollectorResult<IList<SessionState>>.Success(host.Read().Sessions);
        }

        public OperationResult Disconnect(string sessionId, string clientName, string userName)
        {
            return host.Change(state =>
            {
                SessionState session = state.Sessions.FirstOrDefault(item => item.SessionId == sessionId && item.ClientName == clientName && item.UserName == userName);
                if (session == null) return OperationResult.Failure("SESSION_SNAPSHOT_MISMATCH", "会话状态已变化，请刷新后重新确认。");
                state.Sessions.Remove(session);
                state.OpenFiles.RemoveAll(file => file.SessionId.ToString() == sessionId);
                return OperationResult.Success();
            });
        }
    }
}
