// Stand-in for Windows: the Task Scheduler root folder (Schedule.Service COM), answering as
// WindowsStartupGateway does, against the scheduled tasks by name in host.json.
using System;
using System.IO;
using LanShareAssistant.Contracts;
using LanShareAssistant.Domain;
using LanShareAssistant.Infrastructure.Runtime;

namespace LanShareAssistant.StandIn
{
    public sealed class StandInStartupGateway : IStartupGateway
    {
        private const string NamePrefix = "局域网共享助手-";
        private const string DescriptionPrefix = "LanShareAssistant:";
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
            OperationResult valid = Validate(spec);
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
                if (!Owned(existing, name)) return OperationResult.Failure("NOT_TOOL_STARTUP_TASK", "同名启动任务不属于本工具，拒绝删除。");
                state.Tasks.Remove(existing);
                return OperationResult.Success();
            });
        }

        private static OperationResult Validate(StartupTaskSpec spec)
        {
            if (spec == null || !Owned(spec, spec.Name) || spec.Arguments != "--tray" || !spec.RunHighest)
            {
                return OperationResult.Failure("STARTUP_SPEC_INVALID", "登录启动任务规范无效。");
            }

            string executable;
            try
            {
                executable = Path.GetFullPath(spec.Executable);
            }
            catch (Exception error)
            {
                return OperationResult.Failure("STARTUP_PATH_UNSAFE", error.Message);
            }

            string tempRoot = Path.GetFullPath(Path.GetTempPath()).TrimEnd('\\') + "\\";
            if (!File.Exists(executable) || executable.StartsWith(tempRoot, StringComparison.OrdinalIgnoreCase))
            {
                return OperationResult.Failure("STARTUP_PATH_UNSAFE", "程序路径不存在或位于临时目录。");
            }
            return OperationResult.Success();
        }

        private static bool Owned(StartupTaskSpec spec, string name)
        {
            if (spec == null || string.IsNullOrEmpty(name) || !name.StartsWith(NamePrefix, StringComparison.Ordinal))
            {
                return false;
            }

            string value = name.Substring(NamePrefix.Length);
            return value.Length > 0 && spec.Description == DescriptionPrefix + value;
        }
    }
}
