/*
 * Turns buffers filled by the NetApi enumeration calls into domain records. Each parser walks
 * count fixed-size structures laid end to end from the buffer start, marshals each one and copies
 * its fields. A zero pointer or a count of zero or less gives an empty list. The parsers only read
 * the buffer; the calling gateways free it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using LanShareAssistant.Domain;
using LanShareAssistant.Infrastructure.Native;

namespace LanShareAssistant.Infrastructure.Monitoring
{
    internal static class NetApiBufferParser
    {
        internal static IList<SessionState> ParseSessions(IntPtr buffer, int count)
        {
            List<SessionState> sessions = new List<SessionState>();
            if (buffer == IntPtr.Zero || count <= 0)
            {
                return sessions;
            }

            int itemSize = Marshal.SizeOf(typeof(NetApiNative.SESSION_INFO_10));
            for (int index = 0; index < count; index++)
            {
                // The offset is index times structure size, computed in 64 bits: with a 40-byte
                // structure, item 2 starts 80 bytes past the buffer start.
                IntPtr itemPointer = new IntPtr(buffer.ToInt64() + index * itemSize);
                NetApiNative.SESSION_INFO_10 item = (NetApiNative.SESSION_INFO_10)Marshal.PtrToStructure(itemPointer, typeof(NetApiNative.SESSION_INFO_10));
                sessions.Add(new SessionState
                {
                    SessionId = BuildSessionId(item.sesi10_cname, item.sesi10_username),
                    ClientName = item.sesi10_cname,
                    UserName = item.sesi10_username,
                    ConnectedDuration = TimeSpan.FromSeconds(item.sesi10_time),
                    IdleDuration = TimeSpan.FromSeconds(item.sesi10_idle_time)
                });
            }
            return sessions;
        }

        internal static IList<OpenFileState> ParseFiles(IntPtr buffer, int count)
        {
            List<OpenFileState> files = new List<OpenFileState>();
            if (buffer == IntPtr.Zero || count <= 0)
            {
                return files;
            }

            int itemSize = Marshal.SizeOf(typeof(NetApiNative.FILE_INFO_3));
            for (int index = 0; index < count; index++)
            {
                IntPtr itemPointer = new IntPtr(buffer.ToInt64() + index * itemSize);
                NetApiNative.FILE_INFO_3 item = (NetApiNative.FILE_INFO_3)Marshal.PtrToStructure(itemPointer, typeof(NetApiNative.FILE_INFO_3));
                files.Add(new OpenFileState
                {
                    FileId = item.fi3_id,
                    Path = item.fi3_pathname,
                    UserName = item.fi3_username,
                    LockCount = item.fi3_num_locks > int.MaxValue ? int.MaxValue : (int)item.fi3_num_locks
                });
            }
            return files;
        }

        /// <summary>
        /// Joins client and user with a newline, with null becoming empty. For example, ("PC1",
        /// "bob") gives "PC1\nbob" and (null, "bob") gives "\nbob".
        /// </summary>
        internal static string BuildSessionId(string clientName, string userName)
        {
            return (clientName ?? string.Empty) + "\n" + (userName ?? string.Empty);
        }
    }
}
