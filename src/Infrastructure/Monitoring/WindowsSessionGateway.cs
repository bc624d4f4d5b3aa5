/*
 * Lists SMB sessions on the local server and disconnects one, choosing how by the form of the
 * session ID. List pages through the NetApi session enumeration, frees each buffer, and keeps a
 * copy of the result under a lock. Disconnect treats an ID that parses as ulong as a WMI SMB
 * session ID and force-closes the matching MSFT_SmbSession row. Any other ID must match a session
 * from the last listing on ID, client and user before the NetApi delete runs. Both paths refuse
 * when the client or user no longer match.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Management;
using LanShareAssistant.Application.Monitoring;
using LanShareAssistant.Contracts;
using LanShareAssistant.Domain;
using LanShareAssistant.Infrastructure.Native;

namespace LanShareAssistant.Infrastructure.Monitoring
{
    public sealed class WindowsSessionGateway : ISessionGateway
    {
        private const string ScopePath = @"\\.\ROOT\Microsoft\Windows\SMB";
        /// <summary>
        /// Holds the sessions from the latest successful List. Disconnect reads it to confirm that
        /// a non-numeric ID is still current.
        /// </summary>
        private readonly List<SessionState> latest = new List<SessionState>();
        private readonly object latestLock = new object();

        public CollectorResult<IList<SessionState>> List()
        {
            List<SessionState> items = new List<SessionState>();
            // The resume handle carries the enumeration position across pages.
            int resume = 0;
            int status;
            do
            {
                IntPtr buffer = IntPtr.Zero;
                try
                {
                    int read;
                    int total;
                    status = NetApiNative.NetSessionEnum(null, null, null, 10, out buffer, NetApiNative.MAX_PREFERRED_LENGTH, out read, out total, ref resume);
                    if (status != NetApiNative.NERR_Success && status != NetApiNative.ERROR_MORE_DATA)
                    {
                        // A failing page returns before the snapshot update, so latest keeps the
                        // previous sessions.
                        return CollectorResult<IList<SessionState>>.Failure("WIN32_" + status, "读取 SMB 会话失败：" + new Win32Exception(status).Message);
                    }
                    items.AddRange(NetApiBufferParser.ParseSessions(buffer, read));
                }
                finally
                {
                    if (buffer != IntPtr.Zero)
                    {
                        // Runs on the early failure return too, so each buffer is freed.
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
            ulong smbSessionId;
            // For example, "12345" goes to WMI, while "PC1\nbob" from BuildSessionId takes the
            // snapshot path.
            if (ulong.TryParse(sessionId, out smbSessionId))
            {
                return DisconnectSmbSession(smbSessionId, clientName, userName);
            }
            SessionState expected;
            lock (latestLock)
            {
                // Matching is exact and case-sensitive on all three values.
                expected = latest.FirstOrDefault(item => item.SessionId == sessionId && item.ClientName == clientName && item.UserName == userName);
            }
            if (expected == null)
            {
                return OperationResult.Failure("SESSION_SNAPSHOT_MISMATCH", "会话状态已变化，请刷新后重新确认。");
            }

            // The delete is keyed by client name and user name; sessionId served only the snapshot
            // check.
            int status = NetApiNative.NetSessionDel(null, clientName, userName);
            if (status != NetApiNative.NERR_Success)
            {
                return OperationResult.Failure("WIN32_" + status, "断开 SMB 会话失败：" + new Win32Exception(status).Message);
            }
            return OperationResult.Success();
        }

        /// <summary>
        /// Finds the session by its numeric ID and force-closes it only if the row's client
        /// computer and user still equal the expected ones. When no row matches, the result is
        /// SESSION_SNAPSHOT_MISMATCH.
        /// </summary>
        private static OperationResult DisconnectSmbSession(ulong sessionId, string clientName, string userName)
        {
            try
            {
                ManagementScope scope = ManagementQueryFactory.CreateScope(ScopePath);
                scope.Connect();
                // A ulong formats as plain digits, so the filter reads like "WHERE SessionId =
                // 12345".
                using (ManagementObjectSearcher searcher = ManagementQueryFactory.CreateSearcher(scope, "SELECT SessionId, ClientComputerName, ClientUserName FROM MSFT_SmbSession WHERE SessionId = " + sessionId))
                using (ManagementObjectCollection rows = searcher.Get())
                {
                    foreach (ManagementObject row in rows)
                    {
                        using (row)
                        {
                            ManagementRowReader reader = new ManagementRowReader(row);
                            // A row whose client or user differs is skipped, so an ID now held by
                            // another client is not closed.
                            if (reader.String("ClientComputerName") != clientName || reader.String("ClientUserName") != userName)
                            {
                                continue;
                            }
                            using (ManagementBaseObject output = row.InvokeMethod("ForceClose", null, new InvokeMethodOptions { Timeout = ManagementQueryFactory.Timeout }))
                            {
                                // A nonzero ReturnValue from ForceClose is reported along with its
                                // number.
                                uint status = Convert.ToUInt32(output["ReturnValue"]);
                                if (status != 0) return OperationResult.Failure("SMB_FORCE_CLOSE_FAILED", "强制断开 SMB 会话失败，状态码：" + status);
                            }
                            return OperationResult.Success();
                        }
                    }
                }
                return OperationResult.Failure("SESSION_SNAPSHOT_MISMATCH", "会话状态已变化，请刷新后重新确认。");
            }
            catch (Exception error)
            {
                // Any exception, whether from WMI or from converting the return value, becomes
                // SMB_FORCE_CLOSE_FAILED with its message.
                return OperationResult.Failure("SMB_FORCE_CLOSE_FAILED", "强制断开 SMB 会话失败：" + error.Message);
            }
        }
    }
}
