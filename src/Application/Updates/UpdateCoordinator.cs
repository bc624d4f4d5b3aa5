/*
 * Compares the running version against the latest release reported by the gateway. Check asks the
 * gateway once and passes a gateway failure through with its code and message. It turns a missing
 * manifest or an unparsable version into UPDATE_VERSION_INVALID.
 */
using System;
using LanShareAssistant.Contracts;
using LanShareAssistant.Domain;

namespace LanShareAssistant.Application.Updates
{
    public sealed class UpdateCoordinator
    {
        private readonly IUpdateGateway gateway;
        private readonly Version currentVersion;
        public IUpdateGateway Gateway { get { return gateway; } }
        public UpdateCoordinator(IUpdateGateway gateway, Version currentVersion)
        {
            if (gateway == null) throw new ArgumentNullException("gateway");
            if (currentVersion == null) throw new ArgumentNullException("currentVersion");
            this.gateway = gateway; this.currentVersion = currentVersion;
        }
        public OperationResult<UpdateCheck> Check()
        {
            var fetched = gateway.FetchLatest();
            if (!fetched.Succeeded) return OperationResult<UpdateCheck>.Failure(fetched.ErrorCode, fetched.Message);
            Version latest;
            if (fetched.Value == null || !Version.TryParse(fetched.Value.Version, out latest))
                return OperationResult<UpdateCheck>.Failure("UPDATE_VERSION_INVALID", "更新清单中的版本号无效。");
            // Version comparison treats an absent component as lower than zero, so a manifest of
            // 1.2.0 counts as newer than a current version of 1.2.
            return OperationResult<UpdateCheck>.Success(new UpdateCheck(latest > currentVersion, currentVersion, latest, fetched.Value));
        }
    }
}
