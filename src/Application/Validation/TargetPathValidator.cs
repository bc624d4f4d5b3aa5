/*
 * Decides whether a folder may be shared and whether sharing it needs extra confirmation. Validate
 * normalizes the path, then adds errors for the system drive root, blocked roots and their
 * descendants, and reparse points on the path or its parents. Failures in the probes become error
 * messages rather than exceptions. The volume and reparse probes are injectable delegates, and
 * Normalize and SameOrChild are also used by ShareOverlapDetector.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LanShareAssistant.Infrastructure.Devices;

namespace LanShareAssistant.Application.Validation
{
    public sealed class TargetPathValidator
    {
        private readonly string systemRoot;
        private readonly IList<string> blockedRoots;
        private readonly Func<string, bool> reparsePointProbe;
        private readonly Func<string, string> volumeNameProbe;
        /// <summary>
        /// Public form wires in the real reparse-point walk and the WindowsVolumeCatalog lookup.
        /// </summary>
        public TargetPathValidator(string systemRoot, params string[] blockedRoots)
            : this(systemRoot, ContainsUnsafeReparsePoint, WindowsVolumeCatalog.GetVolumeNameForPath, blockedRoots) { }
        /// <summary>
        /// Form that disables volume lookup: a probe returning null means the volume check never
        /// matches and never raises the risk flag.
        /// </summary>
        internal TargetPathValidator(string systemRoot, Func<string, bool> reparsePointProbe, params string[] blockedRoots)
            : this(systemRoot, reparsePointProbe, path => null, blockedRoots) { }
        internal TargetPathValidator(
            string systemRoot,
            Func<string, bool> reparsePointProbe,
            Func<string, string> volumeNameProbe,
            params string[] blockedRoots)
        {
            this.systemRoot = Normalize(systemRoot);
            this.reparsePointProbe = reparsePointProbe ?? ContainsUnsafeReparsePoint;
            this.volumeNameProbe = volumeNameProbe ?? (path => null);
            this.blockedRoots = new List<string>();
            foreach (var root in blockedRoots)
                if (!string.IsNullOrWhiteSpace(root)) this.blockedRoots.Add(Normalize(root));
        }
        public ValidationResult Validate(string path)
        {
            var errors = new List<string>(); string full;
            // An unparsable or blank path stops validation at once with a single error and no risk
            // flag.
            try { full = Normalize(path); } catch (Exception) { errors.Add("路径格式无效。"); return new ValidationResult(false, false, errors); }
            string volume = null;
            string systemVolume = null;
            try
            {
                volume = volumeNameProbe(full);
                systemVolume = volumeNameProbe(systemRoot);
            }
            catch (Exception ex) { errors.Add("无法识别卷挂载点：" + ex.Message); }
            // Blocks the system root itself, or any path whose non-blank volume name equals the
            // one probed for the system root.
            if (full.Equals(systemRoot, StringComparison.OrdinalIgnoreCase) ||
                (!string.IsNullOrWhiteSpace(volume) &&
                 volume.Equals(systemVolume, StringComparison.OrdinalIgnoreCase)))
                errors.Add("不能共享 Windows 系统盘根目录。");
            foreach (var root in blockedRoots)
                if (SameOrChild(full, root)) { errors.Add("不能共享 Windows 系统目录。"); break; }
            try
            {
                if (reparsePointProbe(full)) errors.Add("共享路径或其父目录包含目录联接点/符号链接，无法安全确认真实目标。");
            }
            catch (Exception ex) { errors.Add("无法检查共享路径的重解析点：" + ex.Message); }
            // Risk confirmation is asked for a whole drive, where the path equals its own root
            // such as D:\, or when the probe identified a volume; the flag is returned even when
            // errors are present.
            var pathRoot = Path.GetPathRoot(full);
            var driveRoot = pathRoot != null && pathRoot.Equals(full, StringComparison.OrdinalIgnoreCase);
            var identified = !string.IsNullOrWhiteSpace(volume);
            return new ValidationResult(errors.Count == 0, driveRoot || identified, errors);
        }
        internal static string Normalize(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Path is required.", "path");
            var full = Path.GetFullPath(path.Trim());
            var root = Path.GetPathRoot(full);
            // Trailing separators are trimmed except on a bare root: D:\Data\ becomes D:\Data
            // while D:\ stays as is, because D: alone would mean the drive's current directory.
            if (!string.IsNullOrEmpty(root) && full.Length > root.Length)
                full = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return full;
        }
        internal static bool SameOrChild(string candidate, string parent)
        {
            if (candidate.Equals(parent, StringComparison.OrdinalIgnoreCase)) return true;
            // Appending a separator keeps sibling names apart, so C:\WindowsApps is not a child of
            // C:\Windows; trimming first lets a root parent D:\ match D:\Data.
            return candidate.StartsWith(parent.TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        private static bool ContainsUnsafeReparsePoint(string path)
        {
            // GetFullPath does not resolve links. Inspect every persisted path
            // component; a chosen drive root's own mount-point link is the only
            // exception because it is itself the selected volume.
            var current = new DirectoryInfo(path);
            while (current != null)
            {
                // Components that do not exist yet are skipped, so a path still to be created is
                // judged only by its existing ancestors.
                if (current.Exists && (current.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    // Both sides are normalized so a trailing separator on the input does not hide
                    // that the link is the requested folder itself.
                    var isRequestedRoot = string.Equals(Normalize(current.FullName), Normalize(path), StringComparison.OrdinalIgnoreCase);
                    if (!isRequestedRoot || !WindowsVolumeCatalog.IsVolumeMountPoint(path))
                        return true;
                }
                current = current.Parent;
            }
            return false;
        }
    }
}
