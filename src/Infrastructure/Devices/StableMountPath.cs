/*
 * Maps a volume GUID path to a fixed directory under a configured root, so a volume gets the same
 * mount path no matter which drive letter it receives. The root is normalised once, and ForVolume
 * accepts only the form "\\?\Volume{<guid>}\". Anything else throws ArgumentException.
 */
using System;
using System.IO;

namespace LanShareAssistant.Infrastructure.Devices
{
    public sealed class StableMountPath
    {
        private readonly string root;

        public StableMountPath(string root)
        {
            if (string.IsNullOrWhiteSpace(root)) throw new ArgumentException("挂载点根目录不能为空。", "root");
            // Trailing separators are trimmed so that Path.Combine in ForVolume does not double
            // them. "C:\Mounts\" becomes "C:\Mounts".
            this.root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        public string Root { get { return root; } }

        public string ForVolume(string volumeGuidPath)
        {
            if (string.IsNullOrEmpty(volumeGuidPath) || !volumeGuidPath.StartsWith("\\\\?\\Volume{", StringComparison.OrdinalIgnoreCase)
                || !volumeGuidPath.EndsWith("}\\", StringComparison.Ordinal))
            {
                throw new ArgumentException("必须提供卷 GUID 路径。", "volumeGuidPath");
            }
            // The 11-character prefix "\\?\Volume{" is removed here, and the next line drops the
            // two trailing characters "}\", leaving only the GUID text.
            string bare = volumeGuidPath.Substring("\\\\?\\Volume{".Length);
            bare = bare.Substring(0, bare.Length - 2);
            Guid guid;
            if (!Guid.TryParse(bare, out guid)) throw new ArgumentException("卷 GUID 格式无效。", "volumeGuidPath");
            // Re-formatting the parsed GUID in D format gives one directory name whatever the
            // input's letter case. The result ends with a separator, e.g. "C:\Mounts\<guid>\".
            return Path.Combine(root, guid.ToString("D")) + Path.DirectorySeparatorChar;
        }
    }
}
