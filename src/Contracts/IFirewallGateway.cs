/*
 * Declares firewall rule operations by name: find a rule spec, ensure a spec, delete.
 */
using LanShareAssistant.Domain;

namespace LanShareAssistant.Contracts
{
    public interface IFirewallGateway
    {
        FirewallRuleSpec Find(string name);
        OperationResult Ensure(FirewallRuleSpec rule);
        OperationResult Delete(string name);
    }
}
