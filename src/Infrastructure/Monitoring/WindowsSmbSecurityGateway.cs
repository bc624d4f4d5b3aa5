/*
 * Reads the local machine's active SMB sessions through CIM and returns them as SessionState
 * values wrapped in a CollectorResult, so callers get a status instead of an exception.
 * ListSessions connects to the SMB namespace, runs one query and copies each row's fields into a
 * new SessionState. Any error drops the whole list: a Success result means every row was
 * converted. IsUnavailable separates errors meaning the SMB provider, class or query does not
 * exist here (reported as Unavailable) from real failures.
 */
using System;
using System.Collections.Generic;
using System.Management;
using LanShareAssistant.Application.Monitoring;
using LanShareAssistant.Contracts;
using LanShareAssistant.Domain;

namespace LanShareAssistant.Infrastructure.Monitoring
{
    public sealed class WindowsSmbSecurityGateway : ISmbSecurityGateway
    {
        private const string ScopePath = @"\\.\ROOT\Microsoft\Windows\SMB";
        /// <summary>
        /// Selects only the columns read below; signing and encryption data is not queried.
        /// </summary>
        private const string QueryText = "SELECT SessionId, ClientComputerName, ClientUserName, " +
                                         "Dialect, NumOpens, SecondsExists, SecondsIdle " +
                                         "FROM MSFT_SmbSession";

        public CollectorResult<IList<SessionState>> ListSessions()
        {
            try
            {
                var sessions = new List<SessionState>();
                var scope = ManagementQueryFactory.CreateScope(ScopePath);
                // Connecting explicitly makes namespace errors surface here as
                // ManagementException, so they go through IsUnavailable.
                scope.Connect();
                using (var searcher = ManagementQueryFactory.CreateSearcher(scope, QueryText))
                using (var rows = searcher.Get())
                {
                    foreach (ManagementObject row in rows)
                    {
                        // Each row is disposed as soon as its fields are copied.
                        using (row)
                        {
                            var reader = new ManagementRowReader(row);
                            var openCount = reader.Int64("NumOpens");
                            // NumOpens is checked before the narrowing cast: a value such as
                            // 3000000000 exceeds Int32.MaxValue (2147483647) and would wrap to a
                            // negative number. The FormatException is caught by the general
                            // handler below and reported as SMB_CIM_INVALID.
                            if (openCount < 0 || openCount > Int32.MaxValue)
                            {
                                throw new FormatException("NumOpens 超出范围。");
                            }
                            // Seconds become TimeSpan values; for example, SecondsIdle 90 gives
                            // 00:01:30. Signed and Encrypted stay null because the query reads no
                            // such columns.
                            sessions.Add(new SessionState
                            {
                                SessionId = reader.String("SessionId"),
                                ClientName = reader.String("ClientComputerName"),
                                UserName = reader.String("ClientUserName"),
                                Dialect = reader.String("Dialect"),
                                OpenFileCount = (Int32)openCount,
                                ConnectedDuration = TimeSpan.FromSeconds(reader.Int64("SecondsExists")),
                                IdleDuration = TimeSpan.FromSeconds(reader.Int64("SecondsIdle")),
                                Signed = null,
                                Encrypted = null
                            });
                        }
                    }
                }
                return CollectorResult<IList<SessionState>>.Success(sessions);
            }
            catch (ManagementException error)
            {
                // A missing namespace, class or object means the feature cannot be read on this
                // machine, which is different from a failed read.
                return IsUnavailable(error)
                    ? CollectorResult<IList<SessionState>>.Unavailable("SMB_CIM_UNAVAILABLE")
                    : CollectorResult<IList<SessionState>>.Failure("SMB_CIM_FAILED", "读取 SMB 安全会话失败：" + error.Message);
            }
            catch (UnauthorizedAccessException error)
            {
                return CollectorResult<IList<SessionState>>.Failure("SMB_CIM_ACCESS_DENIED", "读取 SMB 安全会话被拒绝：" + error.Message);
            }
            catch (Exception error)
            {
                // Catches everything else, including the NumOpens range check and any conversion
                // error raised while reading a row.
                return CollectorResult<IList<SessionState>>.Failure("SMB_CIM_INVALID", "SMB 安全会话数据无效：" + error.Message);
            }
        }

        /// <summary>
        /// True only for the four codes below, which mean the namespace, class, query or object was
        /// not found.
        /// </summary>
        internal static Boolean IsUnavailable(ManagementException error)
        {
            return error.ErrorCode == ManagementStatus.InvalidNamespace ||
                   error.ErrorCode == ManagementStatus.InvalidClass ||
                   error.ErrorCode == ManagementStatus.InvalidQuery ||
                   error.ErrorCode == ManagementStatus.NotFound;
        }
    }
}
