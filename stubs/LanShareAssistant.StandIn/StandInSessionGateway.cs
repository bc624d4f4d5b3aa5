// Stand-in for Windows: the SMB server's sessions (NetSessionEnum / NetSessionDel, and MSFT_SmbSession ForceClose
// for its numeric ids), answering as WindowsSessionGateway does, against the host state in host.json.
using System.Collections.Generic;
using System.Linq;
using LanShareAssistant.Application.Monitoring;
using LanShareAssistant.Contracts;
using LanShareAssistant.Domain;
using LanShareAssistant.Infrastructure.Monitoring;

namespace LanShareAssistant.StandIn
{
    public sealed class StandInSessionGateway : ISessionGateway
    {
        private readonly StandInHost host;

        public StandInSessionGateway(StandInHost host) { this.host = host; }

        public CollectorResult<IList<SessionState>> List()
        {
            return host.Collect<IList<SessionState>>(state => state.Sessions.Select(session => new SessionState
            {
                SessionId = NetApiBufferParser.BuildSessionId(session.ClientName, session.UserName),
                ClientName = session.ClientName,
                UserName = session.UserName,
                ConnectedDuration = session.ConnectedDuration,
                IdleDuration = session.IdleDuration
            }).ToList(), "WIN32_13", "读取 SMB 会话失败：");
        }

        public OperationResult Disconnect(string sessionId, string clientName, string userName)
        {
            return host.Change(state =>
            {
                List<SessionState> closed = state.Sessions.Where(item => (item.SessionId == sessionId || NetApiBufferParser.BuildSessionId(item.ClientName, item.UserName) == sessionId) && item.ClientName == clientName && item.UserName == userName).ToList();
                if (closed.Count == 0) return OperationResult.Failure("SESSION_SNAPSHOT_MISMATCH", "会话状态已变化，请刷新后重新确认。");
                state.Sessions.RemoveAll(closed.Contains);
                state.OpenFiles.RemoveAll(file => closed.Any(session => file.SessionId.ToString() == session.SessionId));
                return OperationResult.Success();
            });
        }
    }
}
