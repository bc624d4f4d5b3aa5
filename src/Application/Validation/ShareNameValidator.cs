/*
 * Checks a proposed share name against length, character, suffix and uniqueness rules, gathering
 * all failures into one result that never requests risk confirmation.
 */
using System.Collections.Generic;
using System.Linq;

namespace LanShareAssistant.Application.Validation
{
    public sealed class ShareNameValidator
    {
        private static readonly char[] Invalid = "\\/[]:|<>+=;,*?".ToCharArray();
        public ValidationResult Validate(string value, IEnumerable<string> existing)
        {
            var errors = new List<string>();
            var name = value == null ? string.Empty : value.Trim();
            if (name.Length == 0) errors.Add("共享名不能为空。");
            if (name.Length > 80) errors.Add("共享名不能超过 80 个字符。");
            if (name.IndexOfAny(Invalid) >= 0) errors.Add("共享名包含无效字符。");
            // This test reads the untrimmed input, so "Docs " fails here even though its trimmed
            // form "Docs" passes the other rules.
            if (value != null && (value.EndsWith(".", System.StringComparison.Ordinal) || value.EndsWith(" ", System.StringComparison.Ordinal)))
                errors.Add("共享名不能以点或空格结尾。");
            if (name.EndsWith("$", System.StringComparison.Ordinal)) errors.Add("不创建隐藏或管理共享。");
            // Comparison ignores case, so "docs" clashes with an existing "Docs"; null entries are
            // skipped.
            if (existing != null && existing.Any(item => item != null && item.Equals(name, System.StringComparison.OrdinalIgnoreCase))) errors.Add("共享名已存在。");
            return new ValidationResult(errors.Count == 0, false, errors);
        }
    }
}
