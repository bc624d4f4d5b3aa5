/*
 * Adds or removes the "deny interactive logon" and "deny remote interactive logon" user rights for
 * one account SID in the local security policy, using the LSA API. Both public operations share
 * ChangeRights, which builds a pinned binary SID and an array of LSA_UNICODE_STRINGs, opens the
 * policy, applies the change and releases every native resource in its finally block. The same two
 * rights are always handled together. Removal names them explicitly, so rights from other sources
 * are left alone.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using LanShareAssistant.Contracts;
using LanShareAssistant.Domain;
using LanShareAssistant.Infrastructure.Native;

namespace LanShareAssistant.Infrastructure.Accounts
{
    public sealed class WindowsLogonRightsGateway : ILogonRightsGateway
    {
        /// <summary>
        /// Rights are added and removed as a pair, so an account never ends up with only one of the
        /// two denials from this class.
        /// </summary>
        private static readonly string[] DenyRights =
        {
            "SeDenyInteractiveLogonRight",
            "SeDenyRemoteInteractiveLogonRight"
        };

        public OperationResult DenyInteractiveAndRemoteInteractive(SecurityIdentifier sid)
        {
            return ChangeRights(sid, true);
        }

        public OperationResult RemoveToolDenyRights(SecurityIdentifier sid)
        {
            return ChangeRights(sid, false);
        }

        private static OperationResult ChangeRights(SecurityIdentifier sid, bool add)
        {
            if (sid == null) return OperationResult.Failure("SID_REQUIRED", "账号 SID 不能为空。");
            // The SID is copied into its binary form and pinned so that its address stays fixed
            // while the LSA calls read it.
            byte[] binarySid = new byte[sid.BinaryLength];
            sid.GetBinaryForm(binarySid, 0);
            GCHandle pinnedSid = default(GCHandle);
            IntPtr policy = IntPtr.Zero;
            LsaNative.LSA_UNICODE_STRING[] rights = CreateRights();
            try
            {
                pinnedSid = GCHandle.Alloc(binarySid, GCHandleType.Pinned);
                LsaNative.LSA_OBJECT_ATTRIBUTES attributes = new LsaNative.LSA_OBJECT_ATTRIBUTES
                {
                    Length = Marshal.SizeOf(typeof(LsaNative.LSA_OBJECT_ATTRIBUTES))
                };
                // A nonzero result is an NTSTATUS failure. It is converted to a Win32 code in
                // Failure so the error text matches the other gateways.
                uint status = LsaNative.LsaOpenPolicy(IntPtr.Zero, ref attributes, LsaNative.POLICY_CREATE_ACCOUNT | LsaNative.POLICY_LOOKUP_NAMES, out policy);
                if (status != 0) return Failure(status, "打开本地安全策略失败。");
                status = add
                    ? LsaNative.LsaAddAccountRights(policy, pinnedSid.AddrOfPinnedObject(), rights, rights.Length)
                    : LsaNative.LsaRemoveAccountRights(policy, pinnedSid.AddrOfPinnedObject(), false, rights, rights.Length);
                return status == 0 ? OperationResult.Success() : Failure(status, add ? "限制交互登录失败。" : "移除登录限制失败。");
            }
            finally
            {
                if (policy != IntPtr.Zero) LsaNative.LsaClose(policy);
                if (pinnedSid.IsAllocated) pinnedSid.Free();
                // The pin is freed before the SID bytes are cleared, and the policy handle is
                // closed first. Each release is guarded, so a failed open still cleans up.
                Array.Clear(binarySid, 0, binarySid.Length);
                FreeRights(rights);
            }
        }

        private static LsaNative.LSA_UNICODE_STRING[] CreateRights()
        {
            LsaNative.LSA_UNICODE_STRING[] rights = new LsaNative.LSA_UNICODE_STRING[DenyRights.Length];
            for (int i = 0; i < DenyRights.Length; i++)
            {
                rights[i].Buffer = Marshal.StringToHGlobalUni(DenyRights[i]);
                // Length counts bytes without the terminator, and MaximumLength counts bytes
                // including it. For "SeDenyInteractiveLogonRight" (27 characters) these are 54 and
                // 56. checked turns an oversized name into an OverflowException instead of a
                // wrapped length.
                rights[i].Length = checked((ushort)(DenyRights[i].Length * 2));
                rights[i].MaximumLength = checked((ushort)((DenyRights[i].Length + 1) * 2));
            }
            return rights;
        }

        private static void FreeRights(LsaNative.LSA_UNICODE_STRING[] rights)
        {
            foreach (LsaNative.LSA_UNICODE_STRING right in rights)
            {
                if (right.Buffer != IntPtr.Zero) Marshal.FreeHGlobal(right.Buffer);
            }
        }

        private static OperationResult Failure(uint ntStatus, string context)
        {
            int status = LsaNative.LsaNtStatusToWinError(ntStatus);
            return OperationResult.Failure("WIN32_" + status, context + " " + new System.ComponentModel.Win32Exception(status).Message);
        }
    }
}
