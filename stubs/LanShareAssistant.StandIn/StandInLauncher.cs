// Stand-in launcher: starts the real composition (ApplicationComposition.ForHost) on the stand-in
// for Windows, then does what Program.Main does. Arguments: <state folder> [update manifest URL] [--tray].
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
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
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.SystemDefault;
            System.Net.ServicePointManager.CheckCertificateRevocationList = true;
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            string[] values = args.Where(value => !value.StartsWith("--", StringComparison.Ordinal)).ToArray();
            try
            {
                using (ApplicationComposition composition = Compose(values.Length > 0 ? values[0] : "standin-state", values.Length > 1 ? values[1] : DefaultManifestUrl))
                {
                    var form = composition.CreateMainForm();
                    if (Array.Exists(args, value => value.Equals("--tray", StringComparison.OrdinalIgnoreCase))) composition.StartInTray(form);
                    System.Windows.Forms.Application.Run(form);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("程序未能安全启动或运行。请检查系统权限和状态目录。\r\n\r\n" + ex.Message, "局域网共享助手", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Environment.ExitCode = 1;
            }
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
