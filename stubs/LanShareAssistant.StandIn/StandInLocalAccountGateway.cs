// Stand-in for Windows: local accounts (netapi32), answering as WindowsLocalAccountGateway does,
// against the host state in host.json. Passwords are kept only as a SHA-256 hash.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using LanShareAssistant.Contracts;
using LanShareAssistant.Domain;
using LanShareAssistant.Infrastructure.Accounts;

namespace LanShareAssistant.StandIn
{
    public sealed class StandInLocalAccountGateway : ILocalAccountGateway
    {
        private const string MarkerPrefix = "LanShareAssistant:";
        private readonly StandInHost host;

        public StandInLocalAccountGateway(StandInHost host)
        {
            this.host = host;
        }

        public OperationResult<ManagedAccount> Create(string userName, string displayName, char[] password)
        {
            if (password == null) return OperationResult<ManagedAccount>.Failure("PASSWORD_REQUIRED", "密码不能为空。");

            Guid accountId = Guid.NewGuid();
            string comment = MarkerPrefix + accountId.ToString("D") + ":" + (displayName ?? string.Empty);
            return host.Change(state =>
            {
                // Only a clash of user names is checked here. Windows also rejects a user name
                // with characters it does not allow, and a password that fails the local password
                // policy. This stub takes any name and any non-null password, including an empty
                // one.
                if (state.Accounts.Any(account => string.Equals(account.UserName, userName, StringComparison.OrdinalIgnoreCase)))
                    return OperationResult<ManagedAccount>.Failure("WIN32_2224", "创建本地账号失败。参数位置：0 帐户已存在。");
                string sid = StandInHost.MachineDomain + "-" + state.NextRid++;
                state.Accounts.Add(new HostAccount { Sid = sid, UserName = userName, Comment = comment, Enabled = true, PasswordHash = Hash(password) });
                return OperationResult<ManagedAccount>.Success(new ManagedAccount
                {
                    AccountId = accountId, Sid = sid, UserName = userName,
                    DisplayName = displayName, Enabled = true, CreatedByTool = true
                });
            });
        }

        public OperationResult Enable(SecurityIdentifier sid) => ChangeOwned(sid, (state, account) => account.Enabled = true);
        public OperationResult Disable(SecurityIdentifier sid) => ChangeOwned(sid, (state, account) => account.Enabled = false);

        public OperationResult ResetPassword(SecurityIdentifier sid, char[] password)
        {
            if (password == null) return OperationResult.Failure("PASSWORD_REQUIRED", "密码不能为空。");
            return ChangeOwned(sid, (state, account) => account.PasswordHash = Hash(password));
        }

        public OperationResult Delete(SecurityIdentifier sid) => ChangeOwned(sid, (state, account) => state.Accounts.Remove(account));

        public ManagedAccount FindBySid(SecurityIdentifier sid)
        {
            return ReadBack(Find(host.Read(), sid));
        }

        // VerifyOwnership as the twin does it, then the change, in one read-apply-write of the host state.
        private OperationResult ChangeOwned(SecurityIdentifier sid, Action<HostState, HostAccount> change)
        {
            return host.Change(state =>
            {
                HostAccount account = Find(state, sid);
                ManagedAccount managed = ReadBack(account);
                if (managed == null) return OperationResult.Failure("ACCOUNT_NOT_FOUND", "找不到本地账号。");
                if (!managed.CreatedByTool) return OperationResult.Failure("NOT_TOOL_ACCOUNT", "账号缺少本工具所有权标记。");
                change(state, account);
                return OperationResult.Success();
            });
        }

        private static HostAccount Find(HostState state, SecurityIdentifier sid)
        {
            if (sid == null) return null;
            return state.Accounts.FirstOrDefault(account => string.Equals(account.Sid, sid.Value, StringComparison.OrdinalIgnoreCase));
        }

        private static ManagedAccount ReadBack(HostAccount account)
        {
            if (account == null) return null;
            Guid accountId;
            string displayName;
            bool createdByTool = WindowsLocalAccountGateway.TryParseMarker(account.Comment ?? string.Empty, out accountId, out displayName);
            return new ManagedAccount
            {
                AccountId = accountId, Sid = account.Sid, UserName = account.UserName,
                DisplayName = displayName, Enabled = account.Enabled, CreatedByTool = createdByTool
            };
        }

        private static string Hash(char[] password)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(password);
            try
            {
                using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", string.Empty).ToLowerInvariant();
            }
            finally { Array.Clear(bytes, 0, bytes.Length); }
        }
    }
}
