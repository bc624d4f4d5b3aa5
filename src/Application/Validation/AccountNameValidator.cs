/*
 * Checks a proposed local account name and collects every rule it breaks rather than stopping at
 * the first, so one call can report several messages.
 */
using System.Collections.Generic;
using System.Linq;

namespace LanShareAssistant.Application.Validation
{
    public sealed class AccountNameValidator
    {
        private static readonly char[] Invalid = "\"/\\[]:;|=,+*?<>".ToCharArray();
        private static readonly string[] Reserved = { "Administrator", "Guest", "DefaultAccount", "WDAGUtilityAccount" };
        public ValidationResult Validate(string value, IEnumerable<string> existing)
        {
            var errors = new List<string>();
            // Rules run on the trimmed text; null becomes empty and so fails the empty-name rule.
            var name = value == null ? string.Empty : value.Trim();
            if (name.Length == 0) errors.Add("账号名不能为空。");
            if (name.Length > 20) errors.Add("账号名不能超过 20 个字符。");
            if (name.IndexOfAny(Invalid) >= 0) errors.Add("账号名包含无效字符。");
            if (name == "." || name == "..") errors.Add("账号名无效。");
            if (Reserved.Any(item => item.Equals(name, System.StringComparison.OrdinalIgnoreCase))) errors.Add("不能使用 Windows 保留账号名。");
            if (existing != null && existing.Any(item => item != null && item.Equals(name, System.StringComparison.OrdinalIgnoreCase))) errors.Add("账号名已存在。");
            // Name checks never ask for risk confirmation, so the second flag is always false.
            return new ValidationResult(errors.Count == 0, false, errors);
        }
    }
}
