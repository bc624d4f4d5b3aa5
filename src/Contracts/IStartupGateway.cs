/*
 * Declares startup task operations by name: find a task spec, ensure a spec, delete.
 */
using LanShareAssistant.Domain;
using LanShareAssistant.Infrastructure.Runtime;

namespace LanShareAssistant.Contracts
{
    public interface IStartupGateway
    {
        StartupTaskSpec Find(string name);
        OperationResult Ensure(StartupTaskSpec spec);
        OperationResult Delete(string name);
    }
}
