/*
 * Declares P/Invoke bindings to the Windows LSA policy API for adding and removing account rights
 * by SID. A caller opens a policy handle with LsaOpenPolicy and passes it to LsaAddAccountRights
 * or LsaRemoveAccountRights. Any nonzero NTSTATUS result is converted through
 * LsaNtStatusToWinError, and the handle is released with LsaClose.
 */
using System;
using System.Runtime.InteropServices;

namespace LanShareAssistant.Infrastructure.Native
{
    internal static class LsaNative
    {
        /// <summary>
        /// Access bits are combined with | to form desiredAccess for LsaOpenPolicy.
        /// </summary>
        internal const int POLICY_LOOKUP_NAMES = 0x0800;
        internal const int POLICY_CREATE_ACCOUNT = 0x0010;

        /// <summary>
        /// This struct is passed by ref to LsaOpenPolicy, which does not use its members, so a
        /// zero-filled instance is enough.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct LSA_OBJECT_ATTRIBUTES
        {
            internal int Length;
            internal IntPtr RootDirectory;
            internal IntPtr ObjectName;
            internal int Attributes;
            internal IntPtr SecurityDescriptor;
            internal IntPtr SecurityQualityOfService;
        }

        /// <summary>
        /// Length and MaximumLength count bytes, not characters, and Buffer points at UTF-16 text
        /// in unmanaged memory.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct LSA_UNICODE_STRING
        {
            internal ushort Length;
            internal ushort MaximumLength;
            internal IntPtr Buffer;
        }

        [DllImport("advapi32.dll")]
        internal static extern uint LsaOpenPolicy(
            IntPtr systemName,
            ref LSA_OBJECT_ATTRIBUTES attributes,
            int desiredAccess,
            out IntPtr policyHandle);

        [DllImport("advapi32.dll")]
        internal static extern uint LsaAddAccountRights(
            IntPtr policyHandle,
            IntPtr accountSid,
            LSA_UNICODE_STRING[] userRights,
            int countOfRights);

        [DllImport("advapi32.dll")]
        internal static extern uint LsaRemoveAccountRights(
            IntPtr policyHandle,
            IntPtr accountSid,
            bool allRights,
            LSA_UNICODE_STRING[] userRights,
            int countOfRights);

        [DllImport("advapi32.dll")]
        internal static extern int LsaNtStatusToWinError(uint status);

        [DllImport("advapi32.dll")]
        internal static extern uint LsaClose(IntPtr policyHandle);
    }
}
