/*
 * Manages a per-user logon task in the Windows Task Scheduler through its late-bound COM API, so
 * the tool can start itself with highest privileges. Ensure validates a spec, reads any task of
 * the same name, writes the new definition and, if that write fails, restores the earlier state.
 * Delete removes a task only when its name and description mark it as this tool's. Each public and
 * core path opens its own scheduler connection through CreateService, reads back through Find to
 * verify what it wrote or removed, and frees its COM objects in a finally block.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using LanShareAssistant.Contracts;
using LanShareAssistant.Domain;

namespace LanShareAssistant.Infrastructure.Runtime
{
    public sealed class WindowsStartupGateway : IStartupGateway
    {
        /// <summary>
        /// A task name is this prefix followed by an installation id; Owned pairs that id with
        /// DescriptionPrefix to recognise the tool's own tasks.
        /// </summary>
        private const string NamePrefix = "局域网共享助手-";
        private const string DescriptionPrefix = "LanShareAssistant:";

        /// <summary>
        /// Returns null when the root folder has no task of this name; any other COM or connection
        /// error propagates, so callers wrap calls to it.
        /// </summary>
        public StartupTaskSpec Find(string name)
        {
            dynamic service = null, folder = null, task = null, definition = null, registration = null, principal = null, actions = null, action = null;
            try
            {
                service = CreateService();
                folder = service.GetFolder("\\");
                try
                {
                    task = folder.GetTask(name);
                }
                catch (COMException error)
                {
                    if (IsTaskNotFound(error))
                    {
                        // The finally block still runs on this early return and frees the service
                        // and folder.
                        return null;
                    }
                    throw;
                }

                definition = task.Definition;
                registration = definition.RegistrationInfo;
                principal = definition.Principal;
                actions = definition.Actions;
                // Scheduler COM collections are 1-based, and only the first action is read, so
                // extra actions on a task are ignored.
                action = actions.Item(1);
                return new StartupTaskSpec
                {
                    Name = name,
                    Description = (string)registration.Description,
                    Executable = (string)action.Path,
                    Arguments = (string)action.Arguments,
                    RunHighest = principal.RunLevel == 1
                };
            }
            finally
            {
                // Release skips nulls, so objects that were never reached because of an early
                // exception are passed over safely.
                Release(action); Release(actions); Release(principal); Release(registration); Release(definition); Release(task); Release(folder); Release(service);
            }
        }

        public OperationResult Ensure(StartupTaskSpec spec)
        {
            OperationResult valid = Validate(spec);
            if (!valid.Succeeded)
            {
                return valid;
            }

            StartupTaskSpec previous;
            try
            {
                previous = Find(spec.Name);
            }
            catch (Exception error)
            {
                return OperationResult.Failure("STARTUP_READ_FAILED", error.Message);
            }

            // A same-named task with a different description belongs to someone else and is left
            // untouched; one with the same description is overwritten.
            if (previous != null && previous.Description != spec.Description)
            {
                return OperationResult.Failure("STARTUP_TASK_CONFLICT", "同名启动任务不属于本工具。");
            }
            OperationResult registered = RegisterCore(spec);
            if (registered.Succeeded)
            {
                return registered;
            }

            // Rollback: if there was no task before, the partial one is deleted; otherwise the
            // previously read spec is registered again. The result returned is still the original
            // failure.
            OperationResult restored = previous == null ? DeleteCore(spec.Name) : RegisterCore(previous);
            if (!restored.Succeeded)
            {
                registered.Details.Add("登录启动任务回滚失败：" + restored.Message);
            }
            return registered;
        }

        private OperationResult RegisterCore(StartupTaskSpec spec)
        {
            dynamic service = null, folder = null, definition = null, registration = null, principal = null, settings = null;
            dynamic triggers = null, trigger = null, actions = null, action = null, registeredTask = null;
            try
            {
                service = CreateService();
                folder = service.GetFolder("\\");
                definition = service.NewTask(0);
                registration = definition.RegistrationInfo;
                registration.Description = spec.Description;
                principal = definition.Principal;
                // RunLevel 1 is the highest run level, which matches the test in Find.
                principal.RunLevel = spec.RunHighest ? 1 : 0;
                settings = definition.Settings;
                settings.Enabled = true;
                settings.StartWhenAvailable = true;
                triggers = definition.Triggers;
                // Trigger type 9 is the logon trigger; setting UserId limits it to the current
                // user's logon.
                trigger = triggers.Create(9);
                trigger.UserId = WindowsIdentity.GetCurrent().Name;
                actions = definition.Actions;
                action = actions.Create(0);
                action.Path = spec.Executable;
                action.Arguments = spec.Arguments;
                // Flag 6 creates or updates the task, and logon type 3 runs it with the
                // interactive user's token, so no password is stored.
                registeredTask = folder.RegisterTaskDefinition(spec.Name, definition, 6, null, null, 3, null);

                // Find opens a separate connection and reads the task back. Matches must agree on
                // every field, or the write counts as failed even though it was registered.
                StartupTaskSpec actual = Find(spec.Name);
                return actual != null && Matches(actual, spec)
                    ? OperationResult.Success()
                    : OperationResult.Failure("STARTUP_VERIFY_FAILED", "登录启动任务写入后验证失败。");
            }
            catch (Exception error)
            {
                return OperationResult.Failure("STARTUP_TASK_FAILED", error.Message);
            }
            finally
            {
                Release(registeredTask); Release(action); Release(actions); Release(trigger); Release(triggers); Release(settings);
                Release(principal); Release(registration); Release(definition); Release(folder); Release(service);
            }
        }

        public OperationResult Delete(string name)
        {
            StartupTaskSpec existing;
            try
            {
                existing = Find(name);
            }
            catch (Exception error)
            {
                return OperationResult.Failure("STARTUP_READ_FAILED", error.Message);
            }

            if (existing == null)
            {
                return OperationResult.Success();
            }

            if (!Owned(existing, name))
            {
                return OperationResult.Failure("NOT_TOOL_STARTUP_TASK", "同名启动任务不属于本工具，拒绝删除。");
            }
            return DeleteCore(name);
        }

        private OperationResult DeleteCore(string name)
        {
            dynamic service = null, folder = null;
            try
            {
                service = CreateService();
                folder = service.GetFolder("\\");
                try
                {
                    folder.DeleteTask(name, 0);
                }
                catch (COMException error)
                {
                    // A task that is already gone counts as deleted, so deleting a missing name is
                    // not an error.
                    if (!IsTaskNotFound(error))
                    {
                        throw;
                    }
                }
                // A task that is still visible after the delete call is reported as a failure
                // rather than trusted.
                StartupTaskSpec remaining = Find(name);
                return remaining == null
                    ? OperationResult.Success()
                    : OperationResult.Failure("STARTUP_DELETE_VERIFY_FAILED", "登录启动任务删除后仍然存在。");
            }
            catch (Exception error)
            {
                return OperationResult.Failure("STARTUP_DELETE_FAILED", error.Message);
            }
            finally
            {
                Release(folder); Release(service);
            }
        }

        internal static OperationResult Validate(StartupTaskSpec spec)
        {
            // Only this tool's exact shape is accepted: an owned name and description, the single
            // argument "--tray", and the highest run level.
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

            // The trailing backslash keeps a sibling such as C:\T2\app.exe from matching a temp
            // root of C:\T\.
            string tempRoot = Path.GetFullPath(Path.GetTempPath()).TrimEnd('\\') + "\\";
            if (!File.Exists(executable) || executable.StartsWith(tempRoot, StringComparison.OrdinalIgnoreCase))
            {
                return OperationResult.Failure("STARTUP_PATH_UNSAFE", "程序路径不存在或位于临时目录。");
            }
            return OperationResult.Success();
        }

        internal static bool Owned(StartupTaskSpec spec, string name)
        {
            if (spec == null || string.IsNullOrEmpty(name) || !name.StartsWith(NamePrefix, StringComparison.Ordinal))
            {
                return false;
            }

            // Example: a name made of NamePrefix followed by "abc" is owned only if the
            // description is exactly "LanShareAssistant:abc". An empty id is rejected.
            string installationId = name.Substring(NamePrefix.Length);
            return installationId.Length > 0 && spec.Description == DescriptionPrefix + installationId;
        }

        private static bool Matches(StartupTaskSpec left, StartupTaskSpec right)
        {
            return left.Name == right.Name &&
                left.Description == right.Description &&
                Path.GetFullPath(left.Executable).Equals(Path.GetFullPath(right.Executable), StringComparison.OrdinalIgnoreCase) &&
                left.Arguments == right.Arguments &&
                left.RunHighest == right.RunHighest;
        }

        internal static bool IsTaskNotFound(COMException error)
        {
            // Either of these two HRESULTs is treated as meaning the task does not exist.
            return error != null && (error.ErrorCode == unchecked((int)0x80070002) || error.ErrorCode == unchecked((int)0x8004130F));
        }

        private static object CreateService()
        {
            // Passing true makes the lookup throw when the scheduler class is not registered,
            // instead of returning null.
            Type type = Type.GetTypeFromProgID("Schedule.Service", true);
            object service = Activator.CreateInstance(type);
            dynamic scheduler = service;
            // Connect with no arguments binds to the local machine as the current user; the
            // scheduler cannot be used before this call.
            scheduler.Connect();
            return service;
        }

        private static void Release(object value)
        {
            if (value != null && Marshal.IsComObject(value))
            {
                // This drops every reference held by the runtime wrapper, so the object must not
                // be touched after Release.
                Marshal.FinalReleaseComObject(value);
            }
        }
    }
}
