// Stand-in launcher: starts the real composition (ApplicationComposition.ForHost) on the stand-in
// for Windows, then runs it as Program.Main does (Program.Run). Arguments: <state folder> [update manifest URL] [--tray].
using System;
using System.IO;
using System.Linq;
using LanShareAssistant.Application.Validation;
using LanShareAssistant.Infrastructure.Updates;

namespace LanShareAssistant.StandIn
{
    public static class StandInLauncher
    {
        public const string DefaultManifestUrl = "https://localhost/share/releases/latest.json";
        private static readonly string[] SystemFolders = { "/bin", "/boot", "/dev", "/etc", "/lib", "/proc", "/sbin", "/sys", "/usr", "/var" };

        [STAThread]
        private static void Main(string[] args)
        {
            string[] values = args.Where(value => !value.StartsWith("--", StringComparison.Ordinal)).ToArray();
            Program.Run(() => Compose(values.Length > 0 ? values[0] : "standin-state", values.Length > 1 ? values[1] : DefaultManifestUrl));
        }

        public static ApplicationComposition Compose(string stateFolder, string manifestUrl)
        {
            StandInHost host = new StandInHost(stateFolder);
            TargetPathValidator targetPaths = new TargetPathValidator(
                Path.GetPathRoot(host.StateFolder),
                null,
                path => host.Read().Volumes
                    .Where(volume => volume.Present && string.Equals(volume.MountPath.TrimEnd('/'), path.TrimEnd('/'), StringComparison.Ordinal))
                    .Select(volume => volume.Identity.VolumeGuid)
                    .FirstOrDefault(),
                SystemFolders);
            return ApplicationComposition.ForHost(
                host.StateFolder,
                new StandInLocalAccountGateway(host),
                new StandInLogonRightsGateway(host),
                new StandInVolumeGateway(host),
                new StandInSmbShareGateway(host),
                new StandInFileSystemAclGateway(host),
                new StandInFirewallGateway(host),
                new StandInSessionGateway(host),
                new StandInOpenFileGateway(host),
                new StandInSmbSecurityGateway(host),
                new StandInPerformanceGateway(host),
                new StandInStartupGateway(host),
                host.Read().Capabilities,
                targetPaths,
                new HttpUpdateGateway(manifestUrl));
        }
    }
}
