// Stand-in for Windows: the Task Scheduler root folder (Schedule.Service COM), answering as
// WindowsStartupGateway does, against the scheduled tasks by name in host.json.
using System;
using LanShareAssistant.Contracts;
using LanShareAssistant.Domain;
using LanShareAssistant.Infrastructure.Runtime;

namespace LanShareAssistant.StandIn
{
    public sealed class StandInStartupGateway : IStartupGateway
    {
        private readonly StandInHost host;

        public StandInStartupGateway(StandInHost host)
        {
            this.host = host;
        }

        public StartupTaskSpec Find(string name)
        {
            StartupTaskSpec task = host.Read().Tasks.Find(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
            if (task != null) task.Name = name;
            return task;
        }

        public OperationResult Ensure(StartupTaskSpec spec)
        {
            OperationResult valid = WindowsStartupGateway.Validate(spec);
            if (!valid.Succeeded) return valid;
            return host.Change(state =>
            {
                int index = state.Tasks.FindIndex(item => string.Equals(item.Name, spec.Name, StringComparison.OrdinalIgnoreCase));
                if (index >= 0 && state.Tasks[index].Description != spec.Description)
                    return OperationResult.Failure("STARTUP_TASK_CONFLICT", "同名启动任务不属于本工具。");
                if (index < 0) state.Tasks.Add(spec);
                else state.Tasks[index] = spec;
                return OperationResult.Success();
            });
        }

        public OperationResult Delete(string name)
        {
            return host.Change(state =>
            {
                StartupTaskSpec existing = state.Tasks.Find(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
                if (existing == null) return OperationResult.Success();
                if (!WindowsStartupGateway.Owned(existing, name)) return OperationResult.Failure("NOT_TOOL_STARTUP_TASK", "同名启动任务不属于本工具，拒绝删除。");
                state.Tasks.Remove(existing);
                return OperationResult.Success();
            });
        }
    }
}
