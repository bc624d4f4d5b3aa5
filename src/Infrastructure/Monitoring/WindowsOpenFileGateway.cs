/*
 * Lists files opened through the local SMB server and closes one on request, accepting only IDs
 * from the last listing. List pages through the file enumeration while it reports more data and
 * frees each returned buffer. After all pages are read, it replaces the shared ID set under a
 * lock. Close rejects any ID missing from that set, so a caller must list before closing; IDs stay
 * accepted until the next successful listing replaces them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using LanShareAssistant.Application.Monitoring;
using LanShareAssistant.Contracts;
using LanShareAssistant.Domain;
using LanShareAssistant.Infrastructure.Native;

namespace LanShareAssistant.Infrastructure.Monitoring
{
    public sealed class WindowsOpenFileGateway : IOpenFileGateway
    {
        /// <summary>
        /// Holds the file IDs from the most recent successful List. It is guarded by latestLock
        /// because List writes it and Close reads it.
        /// </summary>
        private readonly HashSet<ulong> latest = new HashSet<ulong>();
        private readonly object latestLock = new object();

        public CollectorResult<IList<OpenFileState>> List()
        {
            List<OpenFileState> items = new List<OpenFileState>();
            // The resume handle is passed by reference so each call continues where the previous
            // page stopped.
            int resume = 0;
            int status;
            do
            {
                IntPtr buffer = IntPtr.Zero;
                try
                {
                    int read;
                    int total;
                    status = NetApiNative.NetFileEnum(null, null, null, 3, out buffer, NetApiNative.MAX_PREFERRED_LENGTH, out read, out total, ref resume);
                    if (status != NetApiNative.NERR_Success && status != NetApiNative.ERROR_MORE_DATA)
                    {
                        // A failure on any page drops the pages already read and returns before
                        // the snapshot update, so the previous IDs stay valid.
                        return CollectorResult<IList<OpenFileState>>.Failure("WIN32_" + status, "读取 SMB 打开文件失败：" + new Win32Exception(status).Message);
                    }
                    items.AddRange(NetApiBufferParser.ParseFiles(buffer, read));
                }
                finally
                {
                    // Runs on the early failure return too, so each buffer handed back is freed
                    // once.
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
                foreach (OpenFileState item in items)
                {
                    latest.Add(item.FileId);
                }
            }

            return CollectorResult<IList<OpenFileState>>.Success(items);
        }

        public OperationResult Close(ulong fileId)
        {
            bool found;
            lock (latestLock)
            {
                found = latest.Contains(fileId);
            }
            if (!found)
            {
                return OperationResult.Failure("FILE_SNAPSHOT_MISMATCH", "打开文件状态已变化，请刷新后重新确认。");
            }
            // The close call takes a 32-bit ID, so larger IDs are refused instead of cut down;
            // 4294967296 would otherwise become 0.
            if (fileId > uint.MaxValue)
            {
                return OperationResult.Failure("LEGACY_FILE_ID_UNSUPPORTED", "当前系统接口不能关闭此 64 位文件标识。");
            }
            // A null server name targets the local computer.
            int status = NetApiNative.NetFileClose(null, (uint)fileId);
            if (status != NetApiNative.NERR_Success)
            {
                return OperationResult.Failure("WIN32_" + status, "关闭 SMB 文件失败：" + new Win32Exception(status).Message);
            }
            return OperationResult.Success();
        }
    }
}
