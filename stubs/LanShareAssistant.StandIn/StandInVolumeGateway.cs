// Stand-in for Windows: volumes and volume mount points (FindFirstVolume, SetVolumeMountPoint), answering as
// WindowsVolumeGateway does, against the volumes in host.json. A stable mount point is a symbolic link
// under <state folder>/Mounts to the folder that stands in for the volume; it dangles while the volume is absent.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using LanShareAssistant.Contracts;
using LanShareAssistant.Domain;
using LanShareAssistant.Infrastructure.Devices;

namespace LanShareAssistant.StandIn
{
    public sealed class StandInVolumeGateway : IVolumeGateway
    {
        private readonly StandInHost host;
        private readonly StableMountPath mountPaths;

        public StandInVolumeGateway(StandInHost host)
        {
            this.host = host;
            mountPaths = new StableMountPath(Path.Combine(host.StateFolder, "Mounts"));
        }

        public IList<VolumeState> List()
        {
            return host.Read().Volumes.Where(volume => volume.Present && Directory.Exists(volume.MountPath)).Select(volume => new VolumeState
            {
                CurrentMountPath = volume.MountPath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                IsReady = true,
                IsRemovable = volume.Removable,
                Identity = new VolumeIdentity
                {
                    VolumeGuid = volume.Identity.VolumeGuid,
                    VolumeSerial = volume.Identity.VolumeSerial,
                    FileSystem = volume.Identity.FileSystem,
                    Label = volume.Identity.Label,
                    Capacity = volume.Identity.Capacity
                }
            }).ToList();
        }

        public OperationResult<string> EnsureStableMount(VolumeIdentity identity)
        {
            if (identity == null) return OperationResult<string>.Failure("VOLUME_REQUIRED", "卷身份不能为空。");
            string path;
            try { path = mountPaths.ForVolume(identity.VolumeGuid); }
            catch (ArgumentException exception) { return OperationResult<string>.Failure("VOLUME_GUID_REQUIRED", exception.Message); }

            HostState state = host.Read();
            HostVolume volume = state.Volumes.FirstOrDefault(item => item.Present && SameGuid(item, identity.VolumeGuid));
            Directory.CreateDirectory(mountPaths.Root);
            string link = path.TrimEnd(Path.DirectorySeparatorChar);
            string target = ReadLink(link);
            if (target != null)
            {
                if (volume != null && SamePath(target, volume.MountPath))
                {
                    identity.StableMountPath = path;
                    return OperationResult<string>.Success(path);
                }
                if (state.Volumes.Any(item => !SameGuid(item, identity.VolumeGuid) && SamePath(target, item.MountPath)))
                    return OperationResult<string>.Failure("MOUNT_CONFLICT", "稳定挂载点已指向其他卷。");
            }
            else if (Directory.Exists(link) && Directory.EnumerateFileSystemEntries(link).Any())
                return OperationResult<string>.Failure("MOUNT_DIRECTORY_NOT_EMPTY", "稳定挂载目录不是空目录。");

            if (volume == null) return OperationResult<string>.Failure("WIN32_2", "创建稳定卷挂载点失败。系统找不到指定的文件。");
            // Windows SetVolumeMountPoint mounts the volume on an existing empty directory, which
            // stays in place. This stub instead deletes that empty directory and puts a symbolic
            // link where it was, so the mount point is a link rather than a directory.
            if (target != null) unlink(link);
            else if (Directory.Exists(link)) Directory.Delete(link, false);
            if (symlink(Path.GetFullPath(volume.MountPath), link) != 0)
                return OperationResult<string>.Failure("MOUNT_FAILED", "创建稳定卷挂载点失败。errno " + Marshal.GetLastWin32Error());
            identity.StableMountPath = path;
            return OperationResult<string>.Success(path);
        }

        public OperationResult RemoveStableMount(VolumeIdentity identity, string stableMountPath)
        {
            if (identity == null) return OperationResult.Failure("VOLUME_REQUIRED", "卷身份不能为空。");
            string expectedPath;
            try { expectedPath = mountPaths.ForVolume(identity.VolumeGuid); }
            catch (ArgumentException exception) { return OperationResult.Failure("VOLUME_GUID_REQUIRED", exception.Message); }
            if (!SamePath(expectedPath, stableMountPath))
                return OperationResult.Failure("MOUNT_PATH_NOT_MANAGED", "拒绝删除非本工具管理的挂载点。");

            string link = expectedPath.TrimEnd(Path.DirectorySeparatorChar);
            string target = ReadLink(link);
            if (target == null) return OperationResult.Failure("MOUNT_NOT_FOUND", "稳定挂载点不存在。");
            if (host.Read().Volumes.Any(item => !SameGuid(item, identity.VolumeGuid) && SamePath(target, item.MountPath)))
                return OperationResult.Failure("MOUNT_CONFLICT", "挂载点当前指向其他卷，拒绝删除。");
            // Windows DeleteVolumeMountPoint leaves the empty mount directory behind. Here unlink
            // removes the link itself, so no directory remains at that path.
            if (unlink(link) != 0)
                return OperationResult.Failure("MOUNT_FAILED", "删除稳定卷挂载点失败。errno " + Marshal.GetLastWin32Error());
            identity.StableMountPath = null;
            return OperationResult.Success();
        }

        private static bool SameGuid(HostVolume volume, string volumeGuid)
        {
            return volume.Identity != null && string.Equals(volume.Identity.VolumeGuid, volumeGuid, StringComparison.OrdinalIgnoreCase);
        }

        private static bool SamePath(string left, string right)
        {
            if (string.IsNullOrEmpty(left) || string.IsNullOrEmpty(right)) return false;
            return Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar)
                .Equals(Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
        }

        private static string ReadLink(string link)
        {
            byte[] buffer = new byte[4096];
            long length = readlink(link, buffer, new IntPtr(buffer.Length)).ToInt64();
            return length < 0 ? null : Encoding.UTF8.GetString(buffer, 0, (int)length);
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int symlink(string target, string linkPath);

        [DllImport("libc", SetLastError = true)]
        private static extern int unlink(string path);

        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr readlink(string path, byte[] buffer, IntPtr size);
    }
}
