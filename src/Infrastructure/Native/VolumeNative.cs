/*
 * Declares kernel32 volume functions used to enumerate volumes, map between volume GUID names and
 * mount paths, add or remove mount points, and query file system details, free space and drive
 * type. Functions declared with SetLastError let callers read Marshal.GetLastWin32Error after a
 * false or invalid return. GetDriveType returns a type code rather than a failure flag.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace LanShareAssistant.Infrastructure.Native
{
    internal static class VolumeNative
    {
        /// <summary>
        /// FindFirstVolume signals failure with INVALID_HANDLE_VALUE (-1), not IntPtr.Zero.
        /// </summary>
        internal static readonly IntPtr InvalidHandleValue = new IntPtr(-1);

        /// <summary>
        /// bufferLength counts characters; the StringBuilder capacity must be at least that large.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern IntPtr FindFirstVolume(StringBuilder volumeName, Int32 bufferLength);

        /// <summary>
        /// Returns false at the end of the list too; the ERROR_NO_MORE_FILES error code separates
        /// the end from a real failure.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern Boolean FindNextVolume(
            IntPtr findHandle,
            StringBuilder volumeName,
            Int32 bufferLength);

        /// <summary>
        /// Every handle returned by FindFirstVolume must be closed here.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern Boolean FindVolumeClose(IntPtr findHandle);

        /// <summary>
        /// Fills the buffer with null-separated paths ending in a double null. If the buffer is too
        /// small, returnLength reports the required character count.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern Boolean GetVolumePathNamesForVolumeName(
            String volumeName,
            Char[] volumePathNames,
            Int32 bufferLength,
            out Int32 returnLength);

        /// <summary>
        /// The mount point path must end with a backslash.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern Boolean GetVolumeNameForVolumeMountPoint(
            String volumeMountPoint,
            StringBuilder volumeName,
            Int32 bufferLength);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern Boolean SetVolumeMountPoint(
            String volumeMountPoint,
            String volumeName);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern Boolean DeleteVolumeMountPoint(String volumeMountPoint);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern Boolean GetVolumeInformation(
            String rootPathName,
            StringBuilder volumeNameBuffer,
            Int32 volumeNameSize,
            out UInt32 volumeSerialNumber,
            out UInt32 maximumComponentLength,
            out UInt32 fileSystemFlags,
            StringBuilder fileSystemNameBuffer,
            Int32 fileSystemNameSize);

        /// <summary>
        /// freeBytesAvailable honours the caller's quota, so it can be smaller than
        /// totalNumberOfFreeBytes.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern Boolean GetDiskFreeSpaceEx(
            String directoryName,
            out UInt64 freeBytesAvailable,
            out UInt64 totalNumberOfBytes,
            out UInt64 totalNumberOfFreeBytes);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        internal static extern UInt32 GetDriveType(String rootPathName);
    }
}
