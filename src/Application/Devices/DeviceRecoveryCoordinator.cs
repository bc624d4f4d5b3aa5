/*
 * Decides whether a managed share on a removable volume is online, offline, needs review, needs
 * repair confirmation, or is in error, using one fixed sequence of checks. Reconcile lists the
 * current volumes and looks for one that VolumeMatcher rates as a strong match. It then asks the
 * volume gateway for a stable mount and builds the expected folder under it. Next it checks that
 * the folder exists and that the SMB share exists and points there, and last it runs the share
 * verifier. Each failed check returns at once with its own status, so later checks run only when
 * earlier ones pass.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using LanShareAssistant.Contracts;
using LanShareAssistant.Domain;

namespace LanShareAssistant.Application.Devices
{
    /// <summary>
    /// ExpectedPath is set once the folder path under the mount has been resolved. ActualPath is
    /// set only once the SMB share record was found. Earlier exits leave both null.
    /// </summary>
    public sealed class DeviceRecoveryResult
    {
        public DeviceRecoveryStatus Status { get; private set; }

        public string Message { get; private set; }

        public string ExpectedPath { get; private set; }

        public string ActualPath { get; private set; }

        public DeviceRecoveryResult(DeviceRecoveryStatus status, string message, string expectedPath, string actualPath)
        {
            Status = status;
            Message = message;
            ExpectedPath = expectedPath;
            ActualPath = actualPath;
        }
    }

    /// <summary>
    /// Abstracts the folder-existence check, so Reconcile does not call the file system directly.
    /// </summary>
    public interface IPathProbe
    {
        bool DirectoryExists(string path);
    }

    public sealed class WindowsPathProbe : IPathProbe
    {
        public bool DirectoryExists(string path)
        {
            return System.IO.Directory.Exists(path);
        }
    }

    public sealed class DeviceRecoveryCoordinator
    {
        private readonly IVolumeGateway volumes;
        private readonly ISmbShareGateway shares;
        private readonly Shares.IShareVerifier verifier;
        private readonly IPathProbe paths;
        private readonly VolumeMatcher matcher = new VolumeMatcher();

        /// <summary>
        /// There are no null checks here, but Reconcile dereferences every dependency, so all four
        /// must be supplied.
        /// </summary>
        public DeviceRecoveryCoordinator(IVolumeGateway volumes, ISmbShareGateway shares, Shares.IShareVerifier verifier, IPathProbe paths)
        {
            this.volumes = volumes;
            this.shares = shares;
            this.verifier = verifier;
            this.paths = paths;
        }

        public DeviceRecoveryResult Reconcile(ManagedShare managedShare)
        {
            // Without a stored volume identity nothing can be matched, so this is an Error rather
            // than Offline.
            if (managedShare == null || managedShare.Volume == null) return Result(DeviceRecoveryStatus.Error, "共享缺少受管卷身份。");
            IList<VolumeState> states;
            // Any exception from enumerating volumes becomes an Error result instead of
            // propagating.
            try { states = volumes.List(); }
            catch (Exception ex) { return Result(DeviceRecoveryStatus.Error, "枚举卷失败：" + ex.Message); }
            // Only a Strong match, meaning an equal volume GUID, counts as the managed volume; the
            // first such state wins.
            VolumeState match = states.FirstOrDefault(item => item.Identity != null && matcher.Match(managedShare.Volume, item.Identity).Kind == VolumeMatchKind.Strong);
            if (match == null)
            {
                // With no strong match, a volume still needs review if it is a Review match, or if
                // it conflicts but sits on the managed volume's last known drive letter. Example:
                // the managed volume was last seen on E:, and a different stick now mounted as e:
                // is a Conflict with an equal letter (case is ignored), so the result is
                // NeedsReview instead of Offline.
                bool review = states.Any(item => item.Identity != null && (matcher.Match(managedShare.Volume, item.Identity).Kind == VolumeMatchKind.Review
                    || (matcher.Match(managedShare.Volume, item.Identity).Kind == VolumeMatchKind.Conflict
                        && !string.IsNullOrEmpty(managedShare.Volume.LastKnownDriveLetter)
                        && managedShare.Volume.LastKnownDriveLetter.Equals(item.Identity.LastKnownDriveLetter, StringComparison.OrdinalIgnoreCase))));
                if (!review) return Result(DeviceRecoveryStatus.Offline, "受管 USB 卷当前未连接。");
                return Result(DeviceRecoveryStatus.NeedsReview, "发现相似或占用旧盘符的设备，需要人工确认卷身份。");
            }

            // The stable mount path returned here, not the drive letter, is the root for the share
            // folder.
            var mountResult = volumes.EnsureStableMount(managedShare.Volume);
            if (!mountResult.Succeeded) return Result(DeviceRecoveryStatus.Error, mountResult.Message);
            string expected;
            // Combine throws on an absolute or escaping relative path, and that is reported as
            // Error.
            try { expected = Combine(mountResult.Value, managedShare.RelativePath); }
            catch (Exception ex) { return Result(DeviceRecoveryStatus.Error, "受管 USB 子目录无效：" + ex.Message); }
            // The volume is present but the folder is missing, which counts as Offline and still
            // carries the expected path.
            if (!paths.DirectoryExists(expected)) return new DeviceRecoveryResult(DeviceRecoveryStatus.Offline, "USB 已连接，但共享子目录不存在。", expected, null);
            var share = shares.Find(managedShare.ShareName);
            if (share == null) return new DeviceRecoveryResult(DeviceRecoveryStatus.Error, "找不到受管 SMB 共享记录。", expected, null);
            // A share pointing elsewhere is not changed here; the caller gets both paths to
            // confirm a repair.
            if (!PathsEqual(share.TargetPath, expected)) return new DeviceRecoveryResult(DeviceRecoveryStatus.NeedsRepairConfirmation, "SMB 共享路径已被外部修改，需要确认后修复。", expected, share.TargetPath);
            var verification = verifier.Verify(managedShare.ShareName, expected);
            if (!verification.Succeeded) return new DeviceRecoveryResult(DeviceRecoveryStatus.Error, verification.Message, expected, share.TargetPath);
            return new DeviceRecoveryResult(DeviceRecoveryStatus.Online, "共享在线。", expected, share.TargetPath);
        }

        /// <summary>
        /// Resolves relative under root and rejects anything that lands outside it. Example: root
        /// F:\Mount\Usb with relative ..\Other resolves to F:\Mount\Other, which lacks the prefix
        /// F:\Mount\Usb\, so it throws. An empty relative returns the full root.
        /// </summary>
        private static string Combine(string root, string relative)
        {
            string fullRoot = System.IO.Path.GetFullPath(root);
            if (string.IsNullOrEmpty(relative)) return fullRoot;
            if (System.IO.Path.IsPathRooted(relative)) throw new ArgumentException("子目录不能是绝对路径。");
            string combined = System.IO.Path.GetFullPath(System.IO.Path.Combine(fullRoot, relative));
            // The appended separator stops a sibling such as Usb2 from passing the prefix check
            // for Usb.
            if (!combined.StartsWith(fullRoot.TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("子目录不能跳出稳定挂载点。");
            return combined;
        }

        /// <summary>
        /// Compares ignoring case and trailing separators; two nulls are equal, and one null
        /// against a value is not.
        /// </summary>
        private static bool PathsEqual(string left, string right)
        {
            if (left == null || right == null) return left == right;
            return left.TrimEnd(System.IO.Path.DirectorySeparatorChar).Equals(right.TrimEnd(System.IO.Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
        }

        private static DeviceRecoveryResult Result(DeviceRecoveryStatus status, string message)
        {
            return new DeviceRecoveryResult(status, message, null, null);
        }
    }
}
