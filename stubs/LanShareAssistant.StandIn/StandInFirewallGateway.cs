// Stand-in for Windows: Windows Defender Firewall rules (HNetCfg COM), answering as
// WindowsFirewallGateway does, against the rules by name in host.json.
using System;
using LanShareAssistant.Contracts;
using LanShareAssistant.Domain;

namespace LanShareAssistant.StandIn
{
    public sealed class StandInFirewallGateway : IFirewallGateway
    {
        private const string RuleNamePrefix = "局域网共享助手 SMB ";
        private const string DescriptionPrefix = "LanShareAssistant:";
        private const string ToolGrouping = "局域网共享助手";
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
            OperationResult scope = ValidateScope(spec);
            if (!scope.Succeeded) return scope;
            return host.Change(state =>
            {
                int index = state.FirewallRules.FindIndex(rule => rule.Name == spec.Name);
                if (index >= 0 && !IsOwnedRule(state.FirewallRules[index], spec.Name))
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
                if (!IsOwnedRule(existing, name)) return OperationResult.Failure("NOT_TOOL_FIREWALL_RULE", "同名防火墙规则不属于本工具，拒绝删除。");
                state.FirewallRules.Remove(existing);
                return OperationResult.Success();
            });
        }

        private static OperationResult ValidateScope(FirewallRuleSpec spec)
        {
            if (spec == null) return OperationResult.Failure("FIREWALL_SPEC_REQUIRED", "防火墙规则不能为空。");
            if (!IsOwnedRule(spec, spec.Name)) return OperationResult.Failure("FIREWALL_MARKER_REQUIRED", "防火墙规则缺少工具所有权标记。");
            if (spec.Protocol != 6
                || spec.LocalPorts != "445"
                || spec.RemoteAddresses != "LocalSubnet"
                || spec.Profiles != 2
                || spec.Direction != 1
                || spec.Action != 1
                || !spec.Enabled)
            {
                return OperationResult.Failure("FIREWALL_SCOPE_REJECTED", "防火墙规则只能开放专用网络、本地子网的 TCP 445 入站访问。");
            }
            return OperationResult.Success();
        }

        private static bool IsOwnedRule(FirewallRuleSpec spec, string expectedName)
        {
            if (spec == null || string.IsNullOrEmpty(expectedName) || !expectedName.StartsWith(RuleNamePrefix, StringComparison.Ordinal) || spec.Grouping != ToolGrouping) return false;
            string machineSuffix = expectedName.Substring(RuleNamePrefix.Length);
            return machineSuffix.Length > 0 && spec.Description == DescriptionPrefix + machineSuffix;
        }
    }
}
