/*
 * Builds the firewall rule that allows inbound TCP (protocol 6) on port 445 from the local subnet
 * under the Private profile only. The installation id is embedded in the name and description to
 * tell each installation's rule apart.
 */
using System;
using LanShareAssistant.Domain;

namespace LanShareAssistant.Infrastructure.Network
{
    public sealed class FirewallRuleBuilder
    {
        public FirewallRuleSpec Build(String installationId)
        {
            // A blank id would give every installation the same rule name.
            if (String.IsNullOrWhiteSpace(installationId))
            {
                throw new ArgumentException("安装标识不能为空。", "installationId");
            }
            return new FirewallRuleSpec
            {
                Name = "局域网共享助手 SMB " + installationId,
                Description = "LanShareAssistant:" + installationId,
                Grouping = "局域网共享助手",
                Protocol = 6,
                LocalPorts = "445",
                RemoteAddresses = "LocalSubnet",
                Profiles = FirewallProfiles.Private,
                Direction = FirewallDirection.Inbound,
                Action = FirewallAction.Allow,
                Enabled = true
            };
        }
    }
}
