/*
 * Enumerates every Windows volume with FindFirstVolume/FindNextVolume and reports one
 * MountedVolumePath per existing mount path (drive letter or folder). Each entry carries label,
 * file system, serial, size and removability. A volume whose information or mount paths cannot be
 * read is skipped rather than failing the whole list. Only a failure of the enumeration itself
 * throws. Helpers for volume-name lookup, drive-root detection and multi-string parsing are shared
 * with other callers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using LanShareAssistant.Infrastructure.Native;

namespace LanShareAssistant.Infrastructure.Devices
{
    public sealed class MountedVolumePath
    {
        public string VolumeName { get; set; }
        public string MountPath { get; set; }
        public string Label { get; set; }
        public string FileSystem { get; set; }
        public string VolumeSerial { get; set; }
        public long Capacity { get; set; }
        public long AvailableFreeSpace { get; set; }
        public bool IsRemovable { get; set; }
        /// <summary>
        /// Computed on each read from MountPath, so it reflects the current value and is never
        /// stored.
        /// </summary>
        public bool IsDriveLetter { get { return WindowsVolumeCatalog.IsDriveRoot(MountPath); } }
    }

    public static class WindowsVolumeCatalog
    {
        private const int ErrorNoMoreFiles = 18;
        private const int ErrorMoreData = 234;
        private const uint DriveRemovable = 2;

        /// <summary>
        /// The result holds one entry per mount path, so a volume mounted at two places appears
        /// twice and an unmounted volume not at all. It is sorted by mount path ignoring case.
        /// </summary>
        public static IList<MountedVolumePath> ListMountedPaths()
        {
            List<MountedVolumePath> result = new List<MountedVolumePath>();
            StringBuilder volumeName = new StringBuilder(1024);
            IntPtr handle = VolumeNative.FindFirstVolume(volumeName, volumeName.Capacity);
            if (handle == VolumeNative.InvalidHandleValue)
                throw new Win32Exception(Marshal.GetLastWin32Error(), "无法枚举 Windows 磁盘卷。");
            try
            {
                bool next = true;
                while (next)
                {
                    TryAddVolume(result, volumeName.ToString());
                    // The builder is cleared before reuse so the next volume name does not follow
                    // the previous one's text.
                    volumeName.Length = 0;
                    next = VolumeNative.FindNextVolume(handle, volumeName, volumeName.Capacity);
                    if (!next)
                    {
                        int error = Marshal.GetLastWin32Error();
                        // ERROR_NO_MORE_FILES is the normal end of enumeration. Any other error
                        // aborts the listing with an exception.
                        if (error != ErrorNoMoreFiles) throw new Win32Exception(error, "继续枚举 Windows 磁盘卷失败。");
                    }
                }
            }
            finally
            {
                VolumeNative.FindVolumeClose(handle);
            }
            return result.OrderBy(item => item.MountPath, StringComparer.OrdinalIgnoreCase).ToList();
        }

        public static string GetVolumeNameForPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            StringBuilder volumeName = new StringBuilder(1024);
            // GetVolumeNameForVolumeMountPoint requires a trailing backslash, so one is added
            // after normalising. A path that is not a mount point or drive root yields null.
            string normalized = EnsureTrailingSlash(Path.GetFullPath(path));
            if (!VolumeNative.GetVolumeNameForVolumeMountPoint(normalized, volumeName, volumeName.Capacity))
                return null;
            return volumeName.ToString();
        }

        public static bool IsVolumeMountPoint(string path)
        {
            return !string.IsNullOrWhiteSpace(GetVolumeNameForPath(path));
        }

        /// <summary>
        /// True only when the full path is its own root. For example "E:\" and "E:" are true, while
        /// "E:\Data" is false. Invalid paths return false instead of throwing.
        /// </summary>
        internal static bool IsDriveRoot(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            try
            {
                string full = EnsureTrailingSlash(Path.GetFullPath(path));
                string root = EnsureTrailingSlash(Path.GetPathRoot(full));
                return full.Equals(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return false; }
        }

        internal static IList<string> ParseMultiString(char[] buffer)
        {
            if (buffer == null || buffer.Length == 0) return new List<string>();
            string value = new string(buffer);
            // Splitting on NUL and dropping empty entries removes both the double-NUL terminator
            // and the unused zero-filled tail of the buffer.
            return value.Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        private static void TryAddVolume(IList<MountedVolumePath> result, string volumeName)
        {
            try
            {
                uint serial;
                string fileSystem, label;
                // A volume whose information cannot be read produces no entries.
                if (!ReadVolumeInformation(volumeName, out serial, out fileSystem, out label)) return;
                ulong availableToCaller, total, free;
                if (!VolumeNative.GetDiskFreeSpaceEx(volumeName, out availableToCaller, out total, out free))
                    availableToCaller = total = free = 0;
                foreach (string mountPath in ReadMountPaths(volumeName))
                {
                    if (!Directory.Exists(mountPath)) continue;
                    result.Add(new MountedVolumePath
                    {
                        VolumeName = volumeName,
                        MountPath = EnsureTrailingSlash(Path.GetFullPath(mountPath)),
                        Label = label,
                        FileSystem = fileSystem,
                        VolumeSerial = serial.ToString("X8"),
                        Capacity = ToLong(total),
                        AvailableFreeSpace = ToLong(availableToCaller),
                        IsRemovable = VolumeNative.GetDriveType(EnsureTrailingSlash(mountPath)) == DriveRemovable
                    });
                }
            }
            catch (Exception)
            {
                // A transient volume may disappear mid-enumeration; skip it and keep the catalogue usable.
            }
        }

        /// <summary>
        /// Returns an empty list on any failure. When the first call fails only because 1024
        /// characters were too few, it retries once with the reported size, e.g. a new buffer of
        /// 1500 characters when needed is 1500.
        /// </summary>
        private static IList<string> ReadMountPaths(string volumeName)
        {
            int needed;
            char[] buffer = new char[1024];
            if (!VolumeNative.GetVolumePathNamesForVolumeName(volumeName, buffer, buffer.Length, out needed))
            {
                int error = Marshal.GetLastWin32Error();
                if (error != ErrorMoreData || needed <= buffer.Length) return new List<string>();
                buffer = new char[needed];
                if (!VolumeNative.GetVolumePathNamesForVolumeName(volumeName, buffer, buffer.Length, out needed))
                    return new List<string>();
            }
            return ParseMultiString(buffer);
        }

        private static bool ReadVolumeInformation(string root, out uint serial, out string fileSystem, out string label)
        {
            serial = 0;
            // The buffer sizes are capacities in characters passed to GetVolumeInformation. On
            // failure both strings come back empty, so callers never see null.
            StringBuilder volumeLabel = new StringBuilder(261);
            StringBuilder fileSystemName = new StringBuilder(32);
            uint maxComponent, flags;
            bool ok = VolumeNative.GetVolumeInformation(root, volumeLabel, volumeLabel.Capacity, out serial, out maxComponent,
                out flags, fileSystemName, fileSystemName.Capacity);
            label = ok ? volumeLabel.ToString() : string.Empty;
            fileSystem = ok ? fileSystemName.ToString() : string.Empty;
            return ok;
        }

        /// <summary>
        /// Clamps sizes above long.MaxValue to long.MaxValue instead of letting them wrap to
        /// negative values.
        /// </summary>
        private static long ToLong(ulong value)
        {
            return value <= (ulong)long.MaxValue ? (long)value : long.MaxValue;
        }

        private static string EnsureTrailingSlash(string path)
        {
            return path.EndsWith("\\", StringComparison.Ordinal) ? path : path + "\\";
        }
    }
}
