using System;
using System.Collections.Generic;
using System.Management;
using LanShareAssistant.Application.Monitoring;
using LanShareAssistant.Contracts;
using LanShareAssistant.Domain;

namespace LanShareAssistant.Infrastructure.Monitoring
{
    /// <summary>
    /// Open-file gateway over the SMB CIM provider. It keeps each file's CIM object path so Close
    /// binds to exactly the instance that was listed.
    /// </summary>
    public sealed class WindowsSmbOpenFileGateway : IOpenFileGateway
    {
        private const string ScopePath = @"\\.\ROOT\Microsoft\Windows\SMB";
        private const string QueryText = "SELECT FileId, SessionId, Path, ShareRelativePath, ClientComputerName, ClientUserName, Locks, Signed, Encrypted FROM MSFT_SmbOpenFile";
        /// <summary>
        /// Maps file ID to its CIM object path from the last successful List. Guarded by
        /// latestLock.
        /// </summary>
        private readonly Dictionary<ulong, String> latest = new Dictionary<ulong, String>();
        private readonly Object latestLock = new Object();

        public CollectorResult<IList<OpenFileState>> List()
        {
            try
            {
                var files = new List<OpenFileState>();
                // Filled separately and copied into latest only after every row parses, so one bad
                // row leaves the old snapshot intact.
                var paths = new Dictionary<ulong, String>();
                var scope = ManagementQueryFactory.CreateScope(ScopePath);
                scope.Connect();
                using (var searcher = ManagementQueryFactory.CreateSearcher(scope, QueryText))
                using (var rows = searcher.Get())
                {
                    foreach (ManagementObject row in rows)
                    {
                        using (row)
                        {
                            var reader = new ManagementRowReader(row);
                            var fileId = reader.UInt64("FileId");
                            var locks = reader.Int64("Locks");
                            // Locks is read as Int64 and range-checked before the Int32 cast. An
                            // out-of-range value fails the whole list as SMB_OPEN_FILE_INVALID
                            // instead of being truncated.
                            if (locks < 0 || locks > Int32.MaxValue)
                            {
                                throw new FormatException("Locks 超出范围。");
                            }
                            files.Add(new OpenFileState
                            {
                                FileId = fileId,
                                SessionId = reader.UInt64("SessionId"),
                                Path = reader.String("Path"),
                                ShareRelativePath = reader.String("ShareRelativePath"),
                                ClientName = reader.String("ClientComputerName"),
                                UserName = reader.String("ClientUserName"),
                                LockCount = (Int32)locks,
                                Signed = reader.NullableBoolean("Signed"),
                                Encrypted = reader.NullableBoolean("Encrypted")
                            });
                            // The indexer assignment means a duplicate file ID keeps the last
                            // row's path instead of throwing. files still holds both rows.
                            paths[fileId] = row.Path.Path;
                        }
                    }
                }
                lock (latestLock)
                {
                    latest.Clear();
                    foreach (var item in paths)
                    {
                        latest.Add(item.Key, item.Value);
                    }
                }
                return CollectorResult<IList<OpenFileState>>.Success(files);
            }
            catch (ManagementException error)
            {
                // Errors that WindowsSmbSecurityGateway classifies as unavailable return
                // Unavailable rather than Failure, so callers can tell them apart from read
                // failures.
                return WindowsSmbSecurityGateway.IsUnavailable(error)
                    ? CollectorResult<IList<OpenFileState>>.Unavailable("SMB_OPEN_FILE_CIM_UNAVAILABLE")
                    : CollectorResult<IList<OpenFileState>>.Failure("SMB_OPEN_FILE_CIM_FAILED", "读取 SMB 打开文件失败：" + error.Message);
            }
            catch (UnauthorizedAccessException error)
            {
                return CollectorResult<IList<OpenFileState>>.Failure("SMB_OPEN_FILE_ACCESS_DENIED", "读取 SMB 打开文件被拒绝：" + error.Message);
            }
            catch (Exception error)
            {
                return CollectorResult<IList<OpenFileState>>.Failure("SMB_OPEN_FILE_INVALID", "SMB 打开文件数据无效：" + error.Message);
            }
        }

        public OperationResult Close(UInt64 fileId)
        {
            String path;
            lock (latestLock)
            {
                // Only IDs from the latest snapshot can be closed. The stored path is used, with
                // no new query.
                if (!latest.TryGetValue(fileId, out path))
                {
                    return OperationResult.Failure("FILE_SNAPSHOT_MISMATCH", "打开文件状态已变化，请刷新后重新确认。");
                }
            }
            try
            {
                var scope = ManagementQueryFactory.CreateScope(ScopePath);
                scope.Connect();
                // If binding or invoking on the saved path throws, the catch below reports
                // SMB_FORCE_CLOSE_FAILED.
                using (var file = new ManagementObject(scope, new ManagementPath(path), null))
                using (var output = file.InvokeMethod("ForceClose", null, new InvokeMethodOptions { Timeout = ManagementQueryFactory.Timeout }))
                {
                    var status = Convert.ToUInt32(output["ReturnValue"]);
                    if (status != 0) return OperationResult.Failure("SMB_FORCE_CLOSE_FAILED", "强制关闭 SMB 文件失败，状态码：" + status);
                }
                return OperationResult.Success();
            }
            catch (Exception error)
            {
                return OperationResult.Failure("SMB_FORCE_CLOSE_FAILED", "强制关闭 SMB 文件失败：" + error.Message);
            }
        }
    }
}
