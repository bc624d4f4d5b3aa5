/*
 * Lists mounted volumes as VolumeState records, and creates or removes a directory mount point for
 * one volume under a managed root. List copies each catalog entry into a state with an identity.
 * EnsureStableMount first works out the per-volume directory and requires the root's volume to be
 * NTFS. It reuses a mount that already points at the same volume; otherwise it mounts into an
 * empty directory, verifies the result and rolls back on failure. RemoveStableMount deletes only a
 * mount point whose path equals the computed one and which still resolves to the identity's
 * volume. Both methods record the outcome in identity.StableMountPath.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using LanShareAssistant.Contracts;
using LanShareAssistant.Domain;
using LanShareAssistant.Infrastructure.Native;

namespace LanShareAssistant.Infrastructure.Devices
{
    public sealed class WindowsVolumeGateway : IVolumeGateway
    {
        /// <summary>
        /// Works out the per-volume mount directory under the managed root. EnsureStableMount and
        /// RemoveStableMount both use it, so they agree on which path belongs to which volume.
        /// </summary>
        private readonly StableMountPath mountPaths;

        public WindowsVolumeGateway(string managedMountRoot)
        {
            mountPaths = new StableMountPath(managedMountRoot);
        }

        public IList<VolumeState> List()
        {
            List<VolumeState> states = new List<VolumeState>();
            foreach (MountedVolumePath item in WindowsVolumeCatalog.ListMountedPaths())
            {
                // Drive-letter paths end in a backslash, so "E:\" becomes "E:". Folder mount paths
                // leave both drive-letter fields null.
                string driveLetter = item.IsDriveLetter ? item.MountPath.TrimEnd('\\') : null;
                // Every catalog entry is marked ready; no readiness probe is made here.
                VolumeState state = new VolumeState
                {
                    CurrentDriveLetter = driveLetter,
                    CurrentMountPath = item.MountPath,
                    IsReady = true,
                    IsRemovable = item.IsRemovable,
                    Identity = new VolumeIdentity
                    {
                        VolumeGuid = item.VolumeName,
                        VolumeSerial = item.VolumeSerial,
                        FileSystem = item.FileSystem,
                        Label = item.Label,
                        Capacity = item.Capacity,
                        LastKnownDriveLetter = driveLetter
                    }
                };
                states.Add(state);
            }
            return states;
        }

        /// <summary>
        /// Returns the stable path on success. The identity's StableMountPath is written only on
        /// the two success returns, so every failure leaves it as it was.
        /// </summary>
        public OperationResult<string> EnsureStableMount(VolumeIdentity identity)
        {
            if (identity == null)
            {
                return OperationResult<string>.Failure("VOLUME_REQUIRED", "卷身份不能为空。");
            }
            string path;
            try
            {
                // An ArgumentException from the path helper, for example on an unusable volume
                // GUID, is returned as VOLUME_GUID_REQUIRED instead of being thrown.
                path = mountPaths.ForVolume(identity.VolumeGuid);
            }
            catch (ArgumentException exception)
            {
                return OperationResult<string>.Failure("VOLUME_GUID_REQUIRED", exception.Message);
            }

            // The check targets the volume that holds the managed root, for example "C:\" for a
            // root of "C:\Mounts". Directory mount points can only be created on NTFS volumes.
            string root = Path.GetPathRoot(mountPaths.Root);
            uint serial;
            string fileSystem;
            string label;
            if (!ReadVolumeInformation(root, out serial, out fileSystem, out label))
            {
                return OperationResult<string>.Failure("MOUNT_ROOT_UNAVAILABLE", "无法读取稳定挂载目录所在卷。");
            }
            if (!fileSystem.Equals("NTFS", StringComparison.OrdinalIgnoreCase))
            {
                return OperationResult<string>.Failure("MOUNT_ROOT_NOT_NTFS", "稳定挂载目录必须位于 NTFS 卷。");
            }

            // Creates the root and any missing parents, and does nothing if they already exist.
            Directory.CreateDirectory(mountPaths.Root);
            // Recorded before creating the directory, so the finally block only ever removes a
            // directory this call made.
            bool createdDirectory = !Directory.Exists(path);
            if (createdDirectory)
            {
                Directory.CreateDirectory(path);
            }
            // Records whether a mount point made by this call is in place. It decides whether the
            // catch block rolls back, and stops the finally block from deleting a directory that
            // now holds a mount.
            bool mountCreated = false;
            try
            {
                // A non-empty name means the directory is already a mount point. The same volume
                // is accepted, which makes repeated calls succeed without remounting.
                string mountedName = ReadMountedVolumeName(path);
                if (!string.IsNullOrEmpty(mountedName))
                {
                    if (!VolumeNamesEqual(mountedName, identity.VolumeGuid))
                    {
                        return OperationResult<string>.Failure("MOUNT_CONFLICT", "稳定挂载点已指向其他卷。");
                    }
                    identity.StableMountPath = path;
                    return OperationResult<string>.Success(path);
                }
                // A plain directory must be empty before mounting, so the mount cannot cover files
                // already stored there.
                if (Directory.EnumerateFileSystemEntries(path).Any())
                {
                    return OperationResult<string>.Failure("MOUNT_DIRECTORY_NOT_EMPTY", "稳定挂载目录不是空目录。");
                }

                if (!VolumeNative.SetVolumeMountPoint(path, identity.VolumeGuid))
                {
                    return Failure<string>(Marshal.GetLastWin32Error(), "创建稳定卷挂载点失败。");
                }
                mountCreated = true;
                // Reads the mount point back and compares case-insensitively with the requested
                // volume name, so a mount that resolves elsewhere is caught.
                string verifiedName = ReadMountedVolumeName(path);
                if (!VolumeNamesEqual(verifiedName, identity.VolumeGuid))
                {
                    OperationResult<string> verifyFailure = OperationResult<string>.Failure("MOUNT_VERIFY_FAILED", "稳定挂载点创建后验证失败。");
                    // The new mount is undone on a failed check. If deletion fails, mountCreated
                    // stays true, the finally block keeps the directory, and the Win32 error is
                    // added to the details.
                    if (VolumeNative.DeleteVolumeMountPoint(path))
                    {
                        mountCreated = false;
                    }
                    else
                    {
                        verifyFailure.Details.Add("稳定挂载点回滚失败，Win32 错误：" + Marshal.GetLastWin32Error());
                    }
                    return verifyFailure;
                }
                identity.StableMountPath = path;
                return OperationResult<string>.Success(path);
            }
            catch (Exception exception)
            {
                // Any exception, including one from enumerating the directory, becomes
                // MOUNT_FAILED. A mount made by this call is removed first.
                OperationResult<string> failure = OperationResult<string>.Failure("MOUNT_FAILED", exception.Message);
                if (mountCreated)
                {
                    if (VolumeNative.DeleteVolumeMountPoint(path))
                    {
                        mountCreated = false;
                    }
                    else
                    {
                        failure.Details.Add("稳定挂载点异常回滚失败，Win32 错误：" + Marshal.GetLastWin32Error());
                    }
                }
                return failure;
            }
            finally
            {
                // Removes the directory only if this call created it, no mount from this call sits
                // on it, and it is still empty. A failed or conflicting attempt therefore leaves
                // no stray folder behind.
                if (!mountCreated && createdDirectory && Directory.Exists(path) && !Directory.EnumerateFileSystemEntries(path).Any())
                {
                    Directory.Delete(path, false);
                }
            }
        }

        /// <summary>
        /// Refuses any path other than the one computed for the identity, and any mount point now
        /// bound to a different volume.
        /// </summary>
        public OperationResult RemoveStableMount(VolumeIdentity identity, string stableMountPath)
        {
            if (identity == null)
            {
                return OperationResult.Failure("VOLUME_REQUIRED", "卷身份不能为空。");
            }
            string expectedPath;
            try
            {
                expectedPath = mountPaths.ForVolume(identity.VolumeGuid);
            }
            catch (ArgumentException exception)
            {
                return OperationResult.Failure("VOLUME_GUID_REQUIRED", exception.Message);
            }
            // PathsEqual compares full paths without trailing backslashes, so "C:\Mounts\X\"
            // matches "C:\Mounts\X".
            if (!PathsEqual(expectedPath, stableMountPath))
            {
                return OperationResult.Failure("MOUNT_PATH_NOT_MANAGED", "拒绝删除非本工具管理的挂载点。");
            }

            // Null means nothing resolves at this path as a mount point, whether it is a plain
            // folder or a missing one.
            string mountedName = ReadMountedVolumeName(expectedPath);
            if (string.IsNullOrEmpty(mountedName))
            {
                return OperationResult.Failure("MOUNT_NOT_FOUND", "稳定挂载点不存在。");
            }
            if (!VolumeNamesEqual(mountedName, identity.VolumeGuid))
            {
                return OperationResult.Failure("MOUNT_CONFLICT", "挂载点当前指向其他卷，拒绝删除。");
            }
            if (!VolumeNative.DeleteVolumeMountPoint(expectedPath))
            {
                return Failure(Marshal.GetLastWin32Error(), "删除稳定卷挂载点失败。");
            }
            // After unmounting, the directory is deleted only if it is empty; a folder with
            // content is kept.
            if (Directory.Exists(expectedPath) && !Directory.EnumerateFileSystemEntries(expectedPath).Any())
            {
                Directory.Delete(expectedPath, false);
            }
            // Cleared only after the native delete succeeded.
            identity.StableMountPath = null;
            return OperationResult.Success();
        }

        /// <summary>
        /// Until the native call succeeds, the out values stay 0 and empty strings, so callers must
        /// test the return value before using them.
        /// </summary>
        private static bool ReadVolumeInformation(string root, out uint serial, out string fileSystem, out string label)
        {
            serial = 0;
            fileSystem = string.Empty;
            label = string.Empty;
            if (string.IsNullOrEmpty(root))
            {
                return false;
            }
            // Each buffer's Capacity is passed as its length, so the native call knows how many
            // characters it may write.
            StringBuilder volumeLabel = new StringBuilder(261);
            StringBuilder fileSystemName = new StringBuilder(32);
            uint ignoredLength;
            uint ignoredFlags;
            // The Win32 volume functions expect a trailing backslash on root and mount-point
            // paths, so "C:" is sent as "C:\".
            bool ok = VolumeNative.GetVolumeInformation(EnsureTrailingSlash(root), volumeLabel, volumeLabel.Capacity, out serial, out ignoredLength, out ignoredFlags, fileSystemName, fileSystemName.Capacity);
            if (ok)
            {
                fileSystem = fileSystemName.ToString();
                label = volumeLabel.ToString();
            }
            return ok;
        }

        /// <summary>
        /// Returns the volume name behind a mount point, or null for an empty path or a failed
        /// lookup. Callers treat null as "not a mount point".
        /// </summary>
        private static string ReadMountedVolumeName(string mountPoint)
        {
            if (string.IsNullOrEmpty(mountPoint))
            {
                return null;
            }
            StringBuilder volumeName = new StringBuilder(1024);
            if (!VolumeNative.GetVolumeNameForVolumeMountPoint(EnsureTrailingSlash(mountPoint), volumeName, volumeName.Capacity))
            {
                return null;
            }
            return volumeName.ToString();
        }

        private static string EnsureTrailingSlash(string path)
        {
            if (!path.EndsWith("\\", StringComparison.Ordinal))
            {
                return path + "\\";
            }
            return path;
        }

        /// <summary>
        /// Null or empty on either side compares unequal, so a failed lookup can never match a
        /// volume GUID.
        /// </summary>
        private static bool VolumeNamesEqual(string left, string right)
        {
            return !string.IsNullOrEmpty(left) && !string.IsNullOrEmpty(right) && left.Equals(right, StringComparison.OrdinalIgnoreCase);
        }

        private static bool PathsEqual(string left, string right)
        {
            // Two nulls are equal; a single null is not.
            if (left == null || right == null)
            {
                return left == right;
            }
            // GetFullPath resolves relative segments first; trimming every trailing backslash then
            // lines up "X\" with "X".
            string leftFull = Path.GetFullPath(left).TrimEnd('\\');
            string rightFull = Path.GetFullPath(right).TrimEnd('\\');
            return leftFull.Equals(rightFull, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Turns a Win32 error code into a failure coded "WIN32_" plus the number, for example code
        /// 5 gives "WIN32_5", with the system message added after the context text.
        /// </summary>
        private static OperationResult Failure(int error, string context)
        {
            return OperationResult.Failure("WIN32_" + error, context + " " + new Win32Exception(error).Message);
        }

        /// <summary>
        /// Same shape as Failure, for callers that return OperationResult&lt;T&gt;.
        /// </summary>
        private static OperationResult<T> Failure<T>(int error, string context)
        {
            return OperationResult<T>.Failure("WIN32_" + error, context + " " + new Win32Exception(error).Message);
        }
    }
}
