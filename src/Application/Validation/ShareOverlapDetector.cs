/*
 * Returns the existing share paths that would nest with a target path in either direction,
 * comparing normalized full paths.
 */
using System.Collections.Generic;

namespace LanShareAssistant.Application.Validation
{
    public sealed class ShareOverlapDetector
    {
        public IList<string> FindConflicts(string target, IEnumerable<string> existing)
        {
            var normalizedTarget = TargetPathValidator.Normalize(target);
            var conflicts = new List<string>();
            foreach (var item in existing)
            {
                var normalized = TargetPathValidator.Normalize(item);
                // Checked both ways: target D:\Data conflicts with existing D:\Data\Photos, and
                // target D:\Data\Photos conflicts with existing D:\Data.
                if (TargetPathValidator.SameOrChild(normalizedTarget, normalized) || TargetPathValidator.SameOrChild(normalized, normalizedTarget))
                    conflicts.Add(item);
            }
            return conflicts;
        }
    }
}
