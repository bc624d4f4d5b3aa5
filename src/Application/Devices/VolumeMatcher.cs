/*
 * Grades how a stored volume identity relates to an attached one. An equal, non-empty volume GUID
 * gives Strong. Failing that, an equal non-empty serial with equal capacity and file system gives
 * Review, and anything else gives Conflict.
 */
using LanShareAssistant.Domain;

namespace LanShareAssistant.Application.Devices
{
    public sealed class VolumeMatch
    {
        public VolumeMatchKind Kind { get; private set; }

        public string Reason { get; private set; }

        public VolumeMatch(VolumeMatchKind kind, string reason)
        {
            Kind = kind;
            Reason = reason;
        }
    }

    public sealed class VolumeMatcher
    {
        public VolumeMatch Match(VolumeIdentity expected, VolumeIdentity actual)
        {
            if (expected == null) throw new System.ArgumentNullException("expected");
            if (actual == null) throw new System.ArgumentNullException("actual");
            // GUID and serial comparisons ignore case, and an empty expected value never matches,
            // so a blank identity cannot pass.
            if (!string.IsNullOrEmpty(expected.VolumeGuid) && expected.VolumeGuid.Equals(actual.VolumeGuid, System.StringComparison.OrdinalIgnoreCase))
                return new VolumeMatch(VolumeMatchKind.Strong, "卷 GUID 一致。");

            bool serialMatches = !string.IsNullOrEmpty(expected.VolumeSerial)
                && expected.VolumeSerial.Equals(actual.VolumeSerial, System.StringComparison.OrdinalIgnoreCase);
            // Example: same serial and capacity but NTFS versus exFAT fails here and falls through
            // to Conflict.
            bool reviewable = serialMatches && expected.Capacity == actual.Capacity
                && string.Equals(expected.FileSystem, actual.FileSystem, System.StringComparison.OrdinalIgnoreCase);
            if (reviewable) return new VolumeMatch(VolumeMatchKind.Review, "辅助特征一致，但卷 GUID 已变化。");
            return new VolumeMatch(VolumeMatchKind.Conflict, "卷身份不一致。");
        }
    }
}
