using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using LanShareAssistant.Application.Monitoring;
using LanShareAssistant.Contracts;
using LanShareAssistant.Domain;
using LanShareAssistant.Infrastructure.Native;

namespace LanShareAssistant.Infrastructure.Monitoring
{
    public sealed class WindowsSessionGateway : ISessionGateway
    {
        private readonly List<SessionState> latest = new List<SessionState>();
        private readonly object latestLock = new object();

        public CollectorResult<IList<SessionState>> List()
        {
            List<SessionState> items = new List<SessionState>();
            int resume = 0;
            int status;
            do
            {
                IntPtr buffer = IntPtr.Zero;
                try
                {
                    int read;
                    int total;
                    status = NetApiNative.NetSessionEnum(null, null, null, 10, out buffer, -1, out read, out total, ref resume);
                    if (status != NetApiNative.NERR_Success && status != NetApiNative.ERROR_MORE_DATA)
                    {
                        return CollectorResult<IList<SessionState>>.Failure("WIN32_" + status, "读取 SMB 会话失败：" + new Win32Exception(status).Message);
                    }
                    items.AddRange(NetApiBufferParser.ParseSessions(buffer, read));
                }
                finally
                {
                    if (buffer != IntPtr.Zero)
                    {
                        NetApiNative.NetApiBufferFree(buffer);
                    }
                }
            }
            while (status == NetApiNative.ERROR_MORE_DATA);

            lock (latestLock)
            {
                latest.Clear();
                latest.AddRange(items);
            }

            return CollectorResult<IList<SessionState>>.Success(items);
        }

        public OperationResult Disconnect(string sessionId, string clientName, string userName)
        {
            SessionState expected;
            lock (latestLock)
            {
                expected = latest.FirstOrDefault(item => item.SessionId == sessionId && item.ClientName == clientName && item.UserName == userName);
            }
            if (expected == null)
            {
                return OperationResult.Failure("SESSION_SNAPSHOT_MISMATCH", "会话状态已变化，请刷新后重新确认。");
            }

            int status = NetApiNative.NetSessionDel(null, clientName, userName);
            if (status != NetApiNative.NERR_Success)
            {
                return OperationResult.Failure("WIN32_" + status, "断开 SMB 会话失败：" + new Win32Exception(status).Message);
            }
            return OperationResult.Success();
        }
    }
}
