/*
 * Declares P/Invoke bindings to the Windows network management API for local user accounts, SMB
 * shares, sessions and open files, plus the constants and structs these calls marshal. Each Net*
 * call returns a Win32 status, where NERR_Success means success. Calls with an out IntPtr buffer
 * receive system-allocated memory that must be released with NetApiBufferFree. Each struct's name
 * matches the info level passed with it, so the level argument and the struct must agree.
 */
using System;
using System.Runtime.InteropServices;

namespace LanShareAssistant.Infrastructure.Native
{
    internal static class NetApiNative
    {
        internal const int NERR_Success = 0;
        /// <summary>
        /// These flag bits are OR-ed into usri1_flags: UF_ACCOUNTDISABLE set means the account is
        /// disabled, and UF_NORMAL_ACCOUNT marks an ordinary user account.
        /// </summary>
        internal const int USER_PRIV_USER = 1;
        internal const int UF_SCRIPT = 0x0001;
        internal const int UF_ACCOUNTDISABLE = 0x0002;
        internal const int UF_NORMAL_ACCOUNT = 0x0200;
        /// <summary>
        /// STYPE_DISKTREE is the shi502_type value of a disk share.
        /// </summary>
        internal const int STYPE_DISKTREE = 0;
        /// <summary>
        /// Passing MAX_PREFERRED_LENGTH asks an enumeration call to return all entries in one
        /// buffer of whatever size it needs.
        /// </summary>
        internal const int MAX_PREFERRED_LENGTH = -1;
        internal const int ERROR_MORE_DATA = 234;

        /// <summary>
        /// buffer points at an unmanaged USER_INFO_1 for level 1; on an invalid-parameter failure,
        /// parameterError identifies the offending field.
        /// </summary>
        [DllImport("Netapi32.dll", CharSet = CharSet.Unicode)]
        internal static extern int NetUserAdd(
            string servername,
            int level,
            IntPtr buffer,
            out int parameterError);

        [DllImport("Netapi32.dll", CharSet = CharSet.Unicode)]
        internal static extern int NetUserGetInfo(
            string servername,
            string username,
            int level,
            out IntPtr buffer);

        /// <summary>
        /// Level 1003 takes USER_INFO_1003 to set a password, and level 1008 takes USER_INFO_1008
        /// to set the account flags.
        /// </summary>
        [DllImport("Netapi32.dll", CharSet = CharSet.Unicode)]
        internal static extern int NetUserSetInfo(
            string servername,
            string username,
            int level,
            IntPtr buffer,
            out int parameterError);

        [DllImport("Netapi32.dll", CharSet = CharSet.Unicode)]
        internal static extern int NetUserDel(string servername, string username);

        /// <summary>
        /// The struct is passed by ref, so its strings are marshalled as Unicode for the call, and
        /// the security descriptor pointer must stay valid until the call returns.
        /// </summary>
        [DllImport("Netapi32.dll", CharSet = CharSet.Unicode)]
        internal static extern int NetShareAdd(
            string servername,
            int level,
            ref SHARE_INFO_502 buffer,
            out int parameterError);

        [DllImport("Netapi32.dll", CharSet = CharSet.Unicode)]
        internal static extern int NetShareGetInfo(
            string servername,
            string netname,
            int level,
            out IntPtr buffer);

        [DllImport("Netapi32.dll", CharSet = CharSet.Unicode)]
        internal static extern int NetShareSetInfo(
            string servername,
            string netname,
            int level,
            ref SHARE_INFO_502 buffer,
            out int parameterError);

        /// <summary>
        /// resumeHandle starts at 0 and is updated by each call. Keep calling while ERROR_MORE_DATA
        /// is returned, freeing each buffer, and read entriesRead structs laid out back to back.
        /// </summary>
        [DllImport("Netapi32.dll", CharSet = CharSet.Unicode)]
        internal static extern int NetShareEnum(
            string servername,
            int level,
            out IntPtr buffer,
            int preferredMaximumLength,
            out int entriesRead,
            out int totalEntries,
            ref int resumeHandle);

        [DllImport("Netapi32.dll", CharSet = CharSet.Unicode)]
        internal static extern int NetShareDel(
            string servername,
            string netname,
            int reserved);

        [DllImport("Netapi32.dll", CharSet = CharSet.Unicode)]
        internal static extern int NetSessionEnum(
            string servername,
            string uncClientName,
            string username,
            int level,
            out IntPtr buffer,
            int preferredMaximumLength,
            out int entriesRead,
            out int totalEntries,
            ref int resumeHandle);

        [DllImport("Netapi32.dll", CharSet = CharSet.Unicode)]
        internal static extern int NetSessionDel(
            string servername,
            string uncClientName,
            string username);

        [DllImport("Netapi32.dll", CharSet = CharSet.Unicode)]
        internal static extern int NetFileEnum(
            string servername,
            string basePath,
            string username,
            int level,
            out IntPtr buffer,
            int preferredMaximumLength,
            out int entriesRead,
            out int totalEntries,
            ref int resumeHandle);

        /// <summary>
        /// fileId is the fi3_id value reported by NetFileEnum.
        /// </summary>
        [DllImport("Netapi32.dll", CharSet = CharSet.Unicode)]
        internal static extern int NetFileClose(string servername, uint fileId);

        [DllImport("Netapi32.dll")]
        internal static extern int NetApiBufferFree(IntPtr buffer);

        /// <summary>
        /// Returns the byte length of a valid security descriptor, for example the one that
        /// shi502_security_descriptor points to.
        /// </summary>
        [DllImport("advapi32.dll")]
        internal static extern int GetSecurityDescriptorLength(IntPtr securityDescriptor);

        /// <summary>
        /// The string members are IntPtr, so the caller allocates, fills and frees the unmanaged
        /// text, including the password.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct USER_INFO_1
        {
            public IntPtr usri1_name;
            public IntPtr usri1_password;
            public int usri1_password_age;
            public int usri1_priv;
            public IntPtr usri1_home_dir;
            public IntPtr usri1_comment;
            public int usri1_flags;
            public IntPtr usri1_script_path;
        }

        /// <summary>
        /// This struct is declared without StructLayout, but a C# struct still defaults to
        /// sequential layout, and a lone pointer needs no character set.
        /// </summary>
        internal struct USER_INFO_1003
        {
            public IntPtr usri1003_password;
        }

        internal struct USER_INFO_1008
        {
            public int usri1008_flags;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct SHARE_INFO_502
        {
            public string shi502_netname;
            public int shi502_type;
            public string shi502_remark;
            public int shi502_permissions;
            public int shi502_max_uses;
            public int shi502_current_uses;
            public string shi502_path;
            public string shi502_passwd;
            public int shi502_reserved;
            public IntPtr shi502_security_descriptor;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct SESSION_INFO_10
        {
            public string sesi10_cname;
            public string sesi10_username;
            /// <summary>
            /// Both values are in seconds: the session's connected time and its idle time.
            /// </summary>
            public uint sesi10_time;
            public uint sesi10_idle_time;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct FILE_INFO_3
        {
            public uint fi3_id;
            public uint fi3_permissions;
            public uint fi3_num_locks;
            public string fi3_pathname;
            public string fi3_username;
        }
    }
}
