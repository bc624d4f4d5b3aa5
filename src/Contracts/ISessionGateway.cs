/*
 * Declares two session sources that return collector results: one can also disconnect a session by
 * id, client name and user name, while the other only lists sessions.
 */
using System.Collections.Generic;
using LanShareAssistant.Application.Monitoring;
using LanShareAssistant.Domain;

namespace LanShareAssistant.Contracts
{
    public interface ISessionGateway
    {
        CollectorResult<IList<SessionState>> List();
        OperationResult Disconnect(string sessionId, string clientName, string userName);
    }

    public interface ISmbSecurityGateway
    {
        CollectorResult<IList<SessionState>> ListSessions();
    }
}
