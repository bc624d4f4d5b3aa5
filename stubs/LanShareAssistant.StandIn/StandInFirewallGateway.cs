// Stand-in for Windows: Windows Defender Firewall rules (HNetCfg COM), answering as
// WindowsFirewallGateway does, against the rules by name in host.json.
using System;
using LanShareAssistant.Contracts;
using LanShareAssistant.Domain;
using LanShareAssistant.Infrastructure.Network;

namespace LanShareAssistant.StandIn
{
    public sealed class StandInFirewallGateway : IFirewallGateway
    {
        private readonly StandInHost host;

        public StandInFirewallGateway(StandInHost host)
        {
            this.host = host;
        }

        public FirewallRuleSpec Find(string name)
        {
            return host.Read().FirewallRules.Find(rule => rule.Name == name);
        }

        public OperationResult Ensure(FirewallRuleSpec spec)
        {
            OperationResult scope = WindowsFirewallGateway.ValidateScope(spec);
            if (!scope.Succeeded) return scope;
            return host.Change(state =>
            {
                int index = state.FirewallRules.FindIndex(rule => rule.Name == spec.Name);
                if (index >= 0 && !WindowsFirewallGateway.IsOwnedRule(state.FirewallRules[index], spec.Name))
                    return OperationResult.Failure("FIREWALL_RULE_CONFLICT", "同名防火墙规则不是本工具创建的，拒绝覆盖。");
                if (index < 0) state.FirewallRules.Add(spec);
                else state.FirewallRules[index] = spec;
                return OperationResult.Success();
            });
        }

        public OperationResult Delete(string name)
        {
            return host.Change(state =>
            {
                FirewallRuleSpec existing = state.FirewallRules.Find(rule => rule.Name == name);
                if (existing == null) return OperationResult.Success();
                if (!WindowsFirewallGateway.IsOwnedRule(existing, name)) return OperationResult.Failure("NOT_TOOL_FIREWALL_RULE", "同名防火墙规则不属于本工具，拒绝删除。");
                state.FirewallRules.Remove(existing);
                return OperationResult.Success();
            });
        }
    }
}
