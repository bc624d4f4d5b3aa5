/*
 * Manages a single kind of Windows Firewall rule through the HNetCfg COM objects: looking it up,
 * creating or updating it, and deleting it. Each public method creates a fresh policy object,
 * takes its Rules collection and finds the rule by name. Each one then releases the rule, the
 * collection and the policy in its finally block. Ownership is decided by comparing the rule
 * name's suffix with its description and grouping, and Ensure and Delete refuse to touch rules
 * that fail this check. Ensure checks the spec's scope, writes the rule and reads it back. On a
 * mismatch or an exception, it removes a rule it added or re-applies the previous values.
 */
using System;
using System.Runtime.InteropServices;
using LanShareAssistant.Contracts;
using LanShareAssistant.Domain;

namespace LanShareAssistant.Infrastructure.Network
{
    /// <summary>
    /// Windows 防火墙 COM 网关。
    /// 
    /// 设计要点：
    /// - 只通过 HNetCfg COM 接口访问规则
    /// - 所有规则必须携带 <see cref="DescriptionPrefix"/> 标记，区分本工具与用户/系统规则
    /// - 写入后立即回读验证，发现 COM 接口返回成功但实际未生效时给出明确错误
    /// </summary>
    public sealed class WindowsFirewallGateway : IFirewallGateway
    {
        /// <summary>
        /// Rule names are this prefix followed by an installation id; IsOwnedRule treats everything
        /// after the prefix as that id.
        /// </summary>
        private const string RuleNamePrefix = "局域网共享助手 SMB ";
        /// <summary>
        /// An owned rule's description is exactly this prefix plus the same installation id, so the
        /// name and the description must agree.
        /// </summary>
        private const string DescriptionPrefix = "LanShareAssistant:";
        private const string ToolGrouping = "局域网共享助手";

        /// <summary>
        /// 按名称查找单条规则。规则不存在时返回 null 而非抛出异常。
        /// </summary>
        public FirewallRuleSpec Find(string name)
        {
            object policy = null, rules = null, rule = null;
            try
            {
                policy = CreateCom("HNetCfg.FwPolicy2");
                rules = ((dynamic)policy).Rules;
                rule = TryFindRule(rules, name);
                return rule == null ? null : Read(rule);
            }
            finally
            {
                // Release runs from child to parent: the found rule, then the collection, then the
                // policy. Read has already built the returned spec by this point.
                Release(rule);
                Release(rules);
                Release(policy);
            }
        }

        /// <summary>
        /// 创建或更新本工具拥有的 SMB 防火墙规则。
        /// 流程：校验所有权标记 → 写入 → 回读验证，任一环节失败都执行逆操作恢复原状。
        /// </summary>
        public OperationResult Ensure(FirewallRuleSpec spec)
        {
            // The scope check runs before any COM object is created, so a rejected spec leaves the
            // firewall untouched.
            OperationResult scope = ValidateScope(spec);
            if (!scope.Succeeded) return scope;

            object policy = null, rules = null, rule = null;
            // previous stays null for a newly created rule, and createdHere is set only after Add
            // returns. Together they tell RestoreAfterFailedEnsure whether to remove the rule or
            // re-apply the old values.
            FirewallRuleSpec previous = null;
            var createdHere = false;
            try
            {
                policy = CreateCom("HNetCfg.FwPolicy2");
                rules = ((dynamic)policy).Rules;
                rule = TryFindRule(rules, spec.Name);
                // 发现同名但不属于本工具的规则 → 拒绝覆盖
                if (rule != null && !IsOwnedRule(Read(rule), spec.Name))
                {
                    return OperationResult.Failure("FIREWALL_RULE_CONFLICT", "同名防火墙规则不是本工具创建的，拒绝覆盖。");
                }
                // Apply fills in a new rule completely before Add. If Apply throws, createdHere
                // stays false and rollback removes nothing.
                if (rule == null)
                {
                    rule = CreateCom("HNetCfg.FWRule");
                    Apply(rule, spec);
                    ((dynamic)rules).Add(rule);
                    createdHere = true;
                }
                else
                {
                    // The existing values are captured before Apply overwrites them, because they
                    // are the only copy used to roll back.
                    previous = Read(rule);
                    Apply(rule, spec);
                }

                // 回读：部分场景 Add() 不报错但规则实际未生效
                var actual = Read(rule);
                // Matches compares every field that Apply writes, so any field the firewall did
                // not keep counts as a failed write.
                if (Matches(actual, spec)) return OperationResult.Success();
                RestoreAfterFailedEnsure(rules, rule, createdHere, previous, spec.Name);
                return OperationResult.Failure("FIREWALL_VERIFY_FAILED", "防火墙规则写入后验证失败。");
            }
            catch (Exception ex)      // WARNING：Ensure 故意把异常翻译为 OperationResult
            {
                Exception restoreError = null;
                try
                {
                    // Rollback runs only if the Rules collection was obtained; if creating the
                    // policy failed, there is nothing to undo.
                    if (rules != null) RestoreAfterFailedEnsure(rules, rule, createdHere, previous, spec.Name);
                }
                catch (Exception cleanupError)
                {
                    restoreError = cleanupError;
                }
                var result = OperationResult.Failure("FIREWALL_FAILED", ex.Message);
                // A rollback failure is added to Details and does not replace the original error,
                // which stays in the result message.
                if (restoreError != null) result.Details.Add("防火墙规则恢复失败，Windows 状态可能已经改变：" + restoreError.Message);
                return result;
            }
            finally
            {
                Release(rule);
                Release(rules);
                Release(policy);
            }
        }

        public OperationResult Delete(string name)
        {
            object policy = null, rules = null, rule = null;
            try
            {
                policy = CreateCom("HNetCfg.FwPolicy2");
                rules = ((dynamic)policy).Rules;
                rule = TryFindRule(rules, name);
                // A missing rule counts as already deleted, so repeated Delete calls succeed.
                if (rule == null) return OperationResult.Success();
                var existing = Read(rule);
                // Ownership is checked on the live rule, so a user rule with the same name
                // produces a failure and is left in place.
                if (!IsOwnedRule(existing, name)) return OperationResult.Failure("NOT_TOOL_FIREWALL_RULE", "同名防火墙规则不属于本工具，拒绝删除。");
                ((dynamic)rules).Remove(name);
                return OperationResult.Success();
            }
            catch (Exception ex)      // WARNING：Delete 故意把异常翻译为 OperationResult
            {
                return OperationResult.Failure("FIREWALL_DELETE_FAILED", ex.Message);
            }
            finally
            {
                Release(rule);
                Release(rules);
                Release(policy);
            }
        }

        private static void RestoreAfterFailedEnsure(object rules, object rule, bool createdHere, FirewallRuleSpec previous, string name)
        {
            // A rule added during this Ensure call is removed by name and then looked up again. If
            // it is still found, an exception reports that the rollback did not take effect.
            if (createdHere)
            {
                ((dynamic)rules).Remove(name);
                object check = null;
                try
                {
                    check = TryFindRule(rules, name);
                    if (check != null) throw new InvalidOperationException("新防火墙规则删除后仍然存在。");
                }
                finally { Release(check); }
            }
            else if (previous != null && rule != null)
            {
                // For an updated rule, the captured values are written back and read again; a
                // mismatch throws and does not return silently.
                Apply(rule, previous);
                if (!Matches(Read(rule), previous)) throw new InvalidOperationException("原防火墙规则恢复后验证失败。");
            }
        }

        /// <summary>
        /// 硬性校验：防火墙规则只允许一种场景，
        /// 必须满足所有权标记、入站、允许、TCP、端口 445、远程地址 LocalSubnet，以及只启用专用配置文件
        /// 任一偏离都拒绝写入，防止工具被误用为临时开放其他端口或扩大网络范围
        /// </summary>
        internal static OperationResult ValidateScope(FirewallRuleSpec spec)
        {
            if (spec == null) return OperationResult.Failure("FIREWALL_SPEC_REQUIRED", "防火墙规则不能为空。");
            // Ownership is checked against the spec's own name before any field is checked.
            if (!IsOwnedRule(spec, spec.Name)) return OperationResult.Failure("FIREWALL_MARKER_REQUIRED", "防火墙规则缺少工具所有权标记。");
            // Each field must hold one fixed value. For example, a spec with LocalPorts "445,139",
            // or with any Profiles value other than Private alone, is rejected.
            if (spec.Protocol != 6
                || spec.LocalPorts != "445"
                || spec.RemoteAddresses != "LocalSubnet"
                || spec.Profiles != FirewallProfiles.Private
                || spec.Direction != FirewallDirection.Inbound
                || spec.Action != FirewallAction.Allow
                || !spec.Enabled)
            {
                return OperationResult.Failure("FIREWALL_SCOPE_REJECTED", "防火墙规则只能开放专用网络、本地子网的 TCP 445 入站访问。");
            }
            return OperationResult.Success();
        }

        internal static bool IsOwnedRule(FirewallRuleSpec spec, string expectedName)
        {
            // Returns false when the name is null or empty, when it lacks the exact ordinal
            // prefix, or when Grouping differs.
            if (spec == null || string.IsNullOrEmpty(expectedName) || !expectedName.StartsWith(RuleNamePrefix, StringComparison.Ordinal) || spec.Grouping != ToolGrouping) return false;
            // Example: a name made of the prefix followed by "abc" gives the id "abc", and the
            // rule is owned only if Description equals "LanShareAssistant:abc". A name equal to
            // the bare prefix gives an empty id, so the rule is not owned.
            var installationId = expectedName.Substring(RuleNamePrefix.Length);
            return installationId.Length > 0 && spec.Description == DescriptionPrefix + installationId;
        }

        /// <summary>
        /// A null actual gives false; string fields are compared with ordinal equality through ==.
        /// </summary>
        private static bool Matches(FirewallRuleSpec actual, FirewallRuleSpec expected)
        {
            return actual != null && actual.Name == expected.Name && actual.Description == expected.Description
                && actual.Grouping == expected.Grouping && actual.Protocol == expected.Protocol
                && actual.LocalPorts == expected.LocalPorts && actual.RemoteAddresses == expected.RemoteAddresses
                && actual.Profiles == expected.Profiles && actual.Direction == expected.Direction
                && actual.Action == expected.Action && actual.Enabled == expected.Enabled;
        }

        /// <summary>
        /// 把 <see cref="FirewallRuleSpec"/> 写入 COM 规则对象。
        /// 该方法不做持久化、不创建规则集合，只负责单条规则属性的刷写。
        /// </summary>
        private static void Apply(object target, FirewallRuleSpec spec)
        {
            // Properties are set through late binding, so a rejected property or value surfaces as
            // an exception at run time, which Ensure turns into a failure result.
            dynamic rule = target;
            rule.Name = spec.Name;
            rule.Description = spec.Description;
            rule.Grouping = spec.Grouping;
            rule.Protocol = spec.Protocol;
            rule.LocalPorts = spec.LocalPorts;
            rule.RemoteAddresses = spec.RemoteAddresses;
            rule.Profiles = spec.Profiles;
            rule.Direction = spec.Direction;
            rule.Action = spec.Action;
            rule.Enabled = spec.Enabled;
        }

        /// <summary>
        /// 把 COM 规则对象读为 <see cref="FirewallRuleSpec"/>。
        /// </summary>
        private static FirewallRuleSpec Read(object source)
        {
            // Each property is read through late binding into a new FirewallRuleSpec, which
            // Matches and IsOwnedRule then compare.
            dynamic rule = source;
            return new FirewallRuleSpec
            {
                Name = rule.Name,
                Description = rule.Description,
                Grouping = rule.Grouping,
                Protocol = rule.Protocol,
                LocalPorts = rule.LocalPorts,
                RemoteAddresses = rule.RemoteAddresses,
                Profiles = rule.Profiles,
                Direction = rule.Direction,
                Action = rule.Action,
                Enabled = rule.Enabled
            };
        }

        private static object CreateCom(string progId)
        {
            // Passing true makes an unknown ProgID throw an exception instead of returning null.
            var type = Type.GetTypeFromProgID(progId, true);
            return Activator.CreateInstance(type);
        }

        private static object TryFindRule(object rules, string name)
        {
            // Item throws when the name is absent; that exception is the only signal of absence
            // used here.
            try { return ((dynamic)rules).Item(name); }
            catch (Exception ex)   // WARNING：只把“不存在”翻译为 null，真实 COM 故障继续抛出
            {
                // Find has no catch, so errors rethrown here reach its caller, while Ensure and
                // Delete turn them into failure results.
                if (IsMissingRuleException(ex)) return null;
                throw;
            }
        }

        internal static bool IsMissingRuleException(Exception error)
        {
            // A FileNotFoundException counts as a missing rule; apart from that, only a
            // COMException with one of the two listed HResult values does.
            if (error is System.IO.FileNotFoundException) return true;
            var com = error as COMException;
            // Windows Firewall COM 的不同调用栈会报告不同 HRESULT，但都表示规则名不存在。
            return com != null && (com.HResult == unchecked((int)0x80070002) || com.HResult == unchecked((int)0x80070490));
        }

        private static void Release(object value)
        {
            // Null and non-COM values are skipped. FinalReleaseComObject drops every runtime
            // reference at once, so the object must not be used afterwards.
            if (value != null && Marshal.IsComObject(value)) Marshal.FinalReleaseComObject(value);
        }
    }
}
