/*
 * Creates, resets, enables, disables and deletes local accounts through two gateways, keeping each
 * account change in step with its logon-rights change. Create makes the account and then denies
 * interactive and remote-interactive logon, deleting the new account if that denial fails. Delete
 * lifts the deny rights first and puts them back if deleting the account then fails. SetEnabled
 * and Delete act only on accounts the gateway reports as CreatedByTool. Create and ResetPassword
 * zero the password arrays passed to them, whether the call returns or throws.
 */
using System;
using System.Security.Principal;
using LanShareAssistant.Contracts;
using LanShareAssistant.Domain;

namespace LanShareAssistant.Application.Accounts
{
    public sealed class AccountCoordinator
    {
        private readonly ILocalAccountGateway accounts;
        private readonly ILogonRightsGateway rights;

        /// <summary>
        /// Both gateways are required, so a null one fails at construction rather than at first
        /// use.
        /// </summary>
        public AccountCoordinator(ILocalAccountGateway accounts, ILogonRightsGateway rights)
        {
            if (accounts == null) throw new ArgumentNullException("accounts");
            if (rights == null) throw new ArgumentNullException("rights");
            this.accounts = accounts;
            this.rights = rights;
        }

        /// <summary>
        /// Takes ownership of the password array: the finally block clears it in every outcome, so
        /// callers must not reuse it. If the account gateway fails, its result is returned
        /// unchanged and no rights are touched.
        /// </summary>
        public OperationResult<ManagedAccount> Create(string userName, string displayName, char[] password)
        {
            try
            {
                var created = accounts.Create(userName, displayName, password);
                if (!created.Succeeded) return created;

                // The gateway returns the SID as a string, and the rights gateway needs a
                // SecurityIdentifier, so it is parsed here.
                SecurityIdentifier sid = new SecurityIdentifier(created.Value.Sid);
                OperationResult rightResult = rights.DenyInteractiveAndRemoteInteractive(sid);
                if (!rightResult.Succeeded)
                {
                    // Rollback removes an account that was left without the logon denial. The
                    // failure keeps the rights error code and message, and a failed rollback only
                    // adds a line to Details.
                    OperationResult deleted = accounts.Delete(sid);
                    OperationResult<ManagedAccount> failure = OperationResult<ManagedAccount>.Failure(rightResult.ErrorCode, rightResult.Message);
                    if (!deleted.Succeeded) failure.Details.Add("账号回滚失败：" + deleted.Message);
                    return failure;
                }
                // This is set only after the denial succeeded, so the returned account matches the
                // rights actually applied.
                created.Value.InteractiveLogonDenied = true;
                return created;
            }
            finally
            {
                if (password != null) Array.Clear(password, 0, password.Length);
            }
        }

        /// <summary>
        /// As in Create, the password array is cleared in finally, even when the SID text cannot be
        /// parsed.
        /// </summary>
        public OperationResult ResetPassword(string sidText, char[] password)
        {
            try { return accounts.ResetPassword(new SecurityIdentifier(sidText), password); }
            finally { if (password != null) Array.Clear(password, 0, password.Length); }
        }

        public OperationResult SetEnabled(string sidText, bool enabled)
        {
            SecurityIdentifier sid;
            // Invalid SID text becomes an ACCOUNT_SID_INVALID result instead of an exception.
            try { sid = new SecurityIdentifier(sidText); }
            catch (ArgumentException) { return OperationResult.Failure("ACCOUNT_SID_INVALID", "账号 SID 格式无效。"); }
            ManagedAccount target = accounts.FindBySid(sid);
            if (target == null || !target.CreatedByTool) return OperationResult.Failure("NOT_TOOL_ACCOUNT", "只能修改本工具创建的账号。");
            return enabled ? accounts.Enable(sid) : accounts.Disable(sid);
        }

        /// <summary>
        /// Refuses while any share is still assigned; a null or empty list counts as none.
        /// </summary>
        public OperationResult Delete(string sidText, System.Collections.Generic.IList<string> assignedShares)
        {
            if (assignedShares != null && assignedShares.Count != 0)
                return OperationResult.Failure("ACCOUNT_IN_USE", "账号仍被共享使用。");
            SecurityIdentifier sid = new SecurityIdentifier(sidText);
            ManagedAccount target = accounts.FindBySid(sid);
            if (target == null || !target.CreatedByTool) return OperationResult.Failure("NOT_TOOL_ACCOUNT", "只能删除本工具创建的账号。");
            // Rights are removed before the account, so a failure here leaves both the account and
            // its rights intact.
            OperationResult rightRemoval = rights.RemoveToolDenyRights(sid);
            if (!rightRemoval.Succeeded) return rightRemoval;
            OperationResult deleted = accounts.Delete(sid);
            if (!deleted.Succeeded)
            {
                // Re-applies the denial so an account that survived deletion is not left able to
                // log on; the delete failure is still the result returned.
                OperationResult restore = rights.DenyInteractiveAndRemoteInteractive(sid);
                if (!restore.Succeeded) deleted.Details.Add("账号删除失败且登录限制恢复失败：" + restore.Message);
            }
            return deleted;
        }
    }
}
