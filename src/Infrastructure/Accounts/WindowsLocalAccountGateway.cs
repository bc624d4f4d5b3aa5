/*
 * Creates, finds, enables, disables, re-passwords and deletes local Windows user accounts through
 * the NetUser APIs, keyed by SID. Ownership is recorded in the account's comment field as a marker
 * holding a fresh GUID and the display name. FindBySid reads that marker back, and VerifyOwnership
 * relies on it, so Enable, Disable, ResetPassword and Delete only touch accounts that carry it.
 * NetUser calls take a bare user name, so every SID-based operation first turns the SID into a
 * local name. Native failures become OperationResult codes of the form "WIN32_<status>".
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using LanShareAssistant.Contracts;
using LanShareAssistant.Domain;
using LanShareAssistant.Infrastructure.Native;

namespace LanShareAssistant.Infrastructure.Accounts
{
    public sealed class WindowsLocalAccountGateway : ILocalAccountGateway
    {
        /// <summary>
        /// Comments have the form "&lt;prefix&gt;&lt;GUID in D format&gt;:&lt;display name&gt;",
        /// and TryParseMarker recognises an account as tool-created only when this exact prefix
        /// starts the comment.
        /// </summary>
        private const string MarkerPrefix = "LanShareAssistant:";

        public OperationResult<ManagedAccount> Create(string userName, string displayName, char[] password)
        {
            if (password == null) return OperationResult<ManagedAccount>.Failure("PASSWORD_REQUIRED", "密码不能为空。");

            // This GUID is generated once here and only ever stored in the comment, so FindBySid
            // can recover the same AccountId later by parsing the marker.
            Guid accountId = Guid.NewGuid();
            string comment = MarkerPrefix + accountId.ToString("D") + ":" + (displayName ?? string.Empty);
            // All three pointers start as zero so the finally block frees only what was actually
            // allocated, even when a failure returns early.
            IntPtr namePointer = IntPtr.Zero, commentPointer = IntPtr.Zero, infoPointer = IntPtr.Zero;
            try
            {
                namePointer = Marshal.StringToHGlobalUni(userName);
                commentPointer = Marshal.StringToHGlobalUni(comment);
                using (NativeBuffer passwordBuffer = NativeBuffer.FromChars(password))
                {
                    NetApiNative.USER_INFO_1 info = new NetApiNative.USER_INFO_1
                    {
                        usri1_name = namePointer,
                        usri1_password = passwordBuffer.Pointer,
                        usri1_priv = NetApiNative.USER_PRIV_USER,
                        usri1_comment = commentPointer,
                        usri1_flags = NetApiNative.UF_SCRIPT | NetApiNative.UF_NORMAL_ACCOUNT
                    };
                    // The structure is copied to unmanaged memory because NetUserAdd takes a
                    // pointer to the level 1 buffer. The strings it points to must stay alive
                    // until that call returns.
                    infoPointer = Marshal.AllocHGlobal(Marshal.SizeOf(info));
                    Marshal.StructureToPtr(info, infoPointer, false);
                    int parameterError;
                    int status = NetApiNative.NetUserAdd(null, 1, infoPointer, out parameterError);
                    // When a field is rejected, parameterError identifies which one, and it is
                    // appended to the message for diagnosis.
                    if (status != NetApiNative.NERR_Success) return Failure<ManagedAccount>(status, "创建本地账号失败。参数位置：" + parameterError);
                }

                // The SID is looked up after the password buffer's using block has closed, so that
                // buffer is released as soon as the account exists.
                SecurityIdentifier sid;
                try { sid = ResolveSid(userName); }
                catch (Exception exception)
                {
                    // If the new account's SID cannot be read, the account is deleted again so it
                    // does not linger without a record. The result message tells apart a rollback
                    // that worked from one that did not.
                    int cleanupStatus = NetApiNative.NetUserDel(null, userName);
                    if (cleanupStatus == NetApiNative.NERR_Success) return OperationResult<ManagedAccount>.Failure("SID_LOOKUP_FAILED", "无法读取新账号 SID；新账号已删除。" + exception.Message);
                    OperationResult<ManagedAccount> failed = OperationResult<ManagedAccount>.Failure("SID_LOOKUP_FAILED", "无法读取新账号 SID，且新账号删除失败，账号可能仍然存在。" + exception.Message);
                    failed.Details.Add("NetUserDel 返回状态：" + cleanupStatus);
                    return failed;
                }
                // Enabled is reported as true because the flags written above do not include
                // UF_ACCOUNTDISABLE.
                return OperationResult<ManagedAccount>.Success(new ManagedAccount
                {
                    AccountId = accountId, Sid = sid.Value, UserName = userName,
                    DisplayName = displayName, Enabled = true, CreatedByTool = true
                });
            }
            finally
            {
                if (infoPointer != IntPtr.Zero) Marshal.FreeHGlobal(infoPointer);
                if (commentPointer != IntPtr.Zero) Marshal.FreeHGlobal(commentPointer);
                if (namePointer != IntPtr.Zero) Marshal.FreeHGlobal(namePointer);
            }
        }

        public OperationResult Enable(SecurityIdentifier sid) => ChangeDisabledFlag(sid, false);
        public OperationResult Disable(SecurityIdentifier sid) => ChangeDisabledFlag(sid, true);

        public OperationResult ResetPassword(SecurityIdentifier sid, char[] password)
        {
            if (password == null) return OperationResult.Failure("PASSWORD_REQUIRED", "密码不能为空。");
            string userName;
            // The ownership check also yields the local user name that NetUserSetInfo needs. An
            // account without the marker is refused before its password is changed.
            OperationResult ownership = VerifyOwnership(sid, out userName);
            if (!ownership.Succeeded) return ownership;
            IntPtr pointer = IntPtr.Zero;
            try
            {
                using (NativeBuffer passwordBuffer = NativeBuffer.FromChars(password))
                {
                    // Level 1003 carries only the password, so no other account attribute is
                    // overwritten.
                    NetApiNative.USER_INFO_1003 info = new NetApiNative.USER_INFO_1003 { usri1003_password = passwordBuffer.Pointer };
                    pointer = Marshal.AllocHGlobal(Marshal.SizeOf(info));
                    Marshal.StructureToPtr(info, pointer, false);
                    int parameterError;
                    int status = NetApiNative.NetUserSetInfo(null, userName, 1003, pointer, out parameterError);
                    return status == NetApiNative.NERR_Success ? OperationResult.Success() : Failure(status, "重置账号密码失败。参数位置：" + parameterError);
                }
            }
            finally
            {
                if (pointer != IntPtr.Zero) Marshal.FreeHGlobal(pointer);
            }
        }

        public OperationResult Delete(SecurityIdentifier sid)
        {
            string userName;
            OperationResult ownership = VerifyOwnership(sid, out userName);
            if (!ownership.Succeeded) return ownership;
            int status = NetApiNative.NetUserDel(null, userName);
            return status == NetApiNative.NERR_Success ? OperationResult.Success() : Failure(status, "删除本地账号失败。");
        }

        /// <summary>
        /// Returns null when the SID is null, cannot be mapped to a name, maps to another machine,
        /// or NetUserGetInfo fails. An account without the marker is still returned, with
        /// CreatedByTool false, AccountId Guid.Empty and an empty DisplayName.
        /// </summary>
        public ManagedAccount FindBySid(SecurityIdentifier sid)
        {
            if (sid == null) return null;
            string userName;
            // ResolveUserName throws IdentityNotMappedException for SIDs of other machines too, so
            // this single catch covers both cases.
            try { userName = ResolveUserName(sid); }
            catch (IdentityNotMappedException) { return null; }

            IntPtr pointer = IntPtr.Zero;
            try
            {
                int status = NetApiNative.NetUserGetInfo(null, userName, 1, out pointer);
                if (status != NetApiNative.NERR_Success) return null;
                NetApiNative.USER_INFO_1 info = (NetApiNative.USER_INFO_1)Marshal.PtrToStructure(pointer, typeof(NetApiNative.USER_INFO_1));
                // A missing comment becomes an empty string, so TryParseMarker always receives a
                // non-null value.
                string comment = Marshal.PtrToStringUni(info.usri1_comment) ?? string.Empty;
                Guid accountId;
                string displayName;
                bool createdByTool = TryParseMarker(comment, out accountId, out displayName);
                return new ManagedAccount
                {
                    AccountId = accountId, Sid = sid.Value, UserName = userName,
                    DisplayName = displayName, Enabled = (info.usri1_flags & NetApiNative.UF_ACCOUNTDISABLE) == 0,
                    CreatedByTool = createdByTool
                };
            }
            finally
            {
                // NetUserGetInfo allocates this buffer itself, so it must be released with
                // NetApiBufferFree rather than Marshal.FreeHGlobal.
                if (pointer != IntPtr.Zero) NetApiNative.NetApiBufferFree(pointer);
            }
        }

        /// <summary>
        /// Does a read-modify-write of the account flags. The current level 1 flags are read first,
        /// then only the UF_ACCOUNTDISABLE bit is set or cleared, and the result is written back at
        /// level 1008. This keeps UF_SCRIPT, UF_NORMAL_ACCOUNT and any other existing bits.
        /// </summary>
        private OperationResult ChangeDisabledFlag(SecurityIdentifier sid, bool disabled)
        {
            string userName;
            OperationResult ownership = VerifyOwnership(sid, out userName);
            if (!ownership.Succeeded) return ownership;
            IntPtr current = IntPtr.Zero, update = IntPtr.Zero;
            try
            {
                int status = NetApiNative.NetUserGetInfo(null, userName, 1, out current);
                if (status != NetApiNative.NERR_Success) return Failure(status, "读取账号状态失败。");
                NetApiNative.USER_INFO_1 info = (NetApiNative.USER_INFO_1)Marshal.PtrToStructure(current, typeof(NetApiNative.USER_INFO_1));
                int flags = disabled ? info.usri1_flags | NetApiNative.UF_ACCOUNTDISABLE : info.usri1_flags & ~NetApiNative.UF_ACCOUNTDISABLE;
                NetApiNative.USER_INFO_1008 state = new NetApiNative.USER_INFO_1008 { usri1008_flags = flags };
                update = Marshal.AllocHGlobal(Marshal.SizeOf(state));
                Marshal.StructureToPtr(state, update, false);
                int parameterError;
                status = NetApiNative.NetUserSetInfo(null, userName, 1008, update, out parameterError);
                return status == NetApiNative.NERR_Success ? OperationResult.Success() : Failure(status, "修改账号状态失败。参数位置：" + parameterError);
            }
            finally
            {
                if (update != IntPtr.Zero) Marshal.FreeHGlobal(update);
                // The two buffers come from different allocators: update from AllocHGlobal and
                // current from NetUserGetInfo. Each is released with its matching free.
                if (current != IntPtr.Zero) NetApiNative.NetApiBufferFree(current);
            }
        }

        /// <summary>
        /// Shared gate for every changing operation. It fails with ACCOUNT_NOT_FOUND or
        /// NOT_TOOL_ACCOUNT, and in that case leaves userName empty.
        /// </summary>
        private OperationResult VerifyOwnership(SecurityIdentifier sid, out string userName)
        {
            userName = string.Empty;
            ManagedAccount account = FindBySid(sid);
            if (account == null) return OperationResult.Failure("ACCOUNT_NOT_FOUND", "找不到本地账号。");
            if (!account.CreatedByTool) return OperationResult.Failure("NOT_TOOL_ACCOUNT", "账号缺少本工具所有权标记。");
            userName = account.UserName;
            return OperationResult.Success();
        }

        /// <summary>
        /// Example: "LanShareAssistant:&lt;guid&gt;:Team share" gives that GUID and "Team share".
        /// Only the first colon after the GUID separates, so a display name may itself contain
        /// colons. With no second colon the display name is empty. A prefix followed by an
        /// unparsable GUID returns false with accountId Guid.Empty.
        /// </summary>
        internal static bool TryParseMarker(string comment, out Guid accountId, out string displayName)
        {
            accountId = Guid.Empty;
            displayName = string.Empty;
            if (!comment.StartsWith(MarkerPrefix, StringComparison.Ordinal)) return false;
            string payload = comment.Substring(MarkerPrefix.Length);
            int separator = payload.IndexOf(':');
            string guid = separator < 0 ? payload : payload.Substring(0, separator);
            if (!Guid.TryParse(guid, out accountId)) return false;
            displayName = separator < 0 ? string.Empty : payload.Substring(separator + 1);
            return true;
        }

        private static SecurityIdentifier ResolveSid(string userName)
        {
            // The name is qualified with the machine name so the lookup goes to this computer's
            // local account database.
            NTAccount account = new NTAccount(Environment.MachineName, userName);
            return (SecurityIdentifier)account.Translate(typeof(SecurityIdentifier));
        }

        /// <summary>
        /// SID translation yields "DOMAIN\name". The prefix must equal this machine's name, or the
        /// SID is rejected as not local. The bare name is returned because the NetUser calls expect
        /// it.
        /// </summary>
        private static string ResolveUserName(SecurityIdentifier sid)
        {
            NTAccount account = (NTAccount)sid.Translate(typeof(NTAccount));
            string value = account.Value;
            int separator = value.LastIndexOf('\\');
            if (separator < 0) return value;
            string machine = value.Substring(0, separator);
            if (!machine.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                throw new IdentityNotMappedException("SID 不属于本机账号。");
            return value.Substring(separator + 1);
        }

        private static OperationResult Failure(int status, string context)
        {
            return OperationResult.Failure("WIN32_" + status, context + " " + new System.ComponentModel.Win32Exception(status).Message);
        }

        private static OperationResult<T> Failure<T>(int status, string context)
        {
            return OperationResult<T>.Failure("WIN32_" + status, context + " " + new System.ComponentModel.Win32Exception(status).Message);
        }
    }
}
