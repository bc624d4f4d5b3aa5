/*
 * Collects facts about the local Windows machine into a flat input object and turns them into a
 * capability report. ReadCurrentMachine fills that object from the registry, the service
 * controller, WMI and COM registrations. Its helper probes catch exceptions and report false or
 * zero instead of throwing. Evaluate reads only the input object, so it works equally on
 * hand-built inputs such as AllAvailable. A separate builder describes the logon startup task that
 * launches the tray mode.
 */
using System;
using System.IO;
using System.Management;
using LanShareAssistant.Domain;
using Microsoft.Win32;

namespace LanShareAssistant.Infrastructure.Runtime
{
    public sealed class StartupTaskSpec
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Executable { get; set; }
        public string Arguments { get; set; }
        public bool RunHighest { get; set; }
    }

    public sealed class StartupTaskSpecBuilder
    {
        /// <summary>
        /// Both the task name and the description embed installationId, so separate installations
        /// get separate tasks. For example, "abc" yields the name "局域网共享助手-abc" and the description
        /// "LanShareAssistant:abc".
        /// </summary>
        public StartupTaskSpec Build(string installationId, string executable)
        {
            if (string.IsNullOrWhiteSpace(installationId)) throw new ArgumentException("安装标识不能为空。", "installationId");
            if (string.IsNullOrWhiteSpace(executable)) throw new ArgumentException("程序路径不能为空。", "executable");
            // A relative path is resolved against the current directory now, so the task does not
            // depend on where it is later started from.
            string full = Path.GetFullPath(executable);
            return new StartupTaskSpec { Name = "局域网共享助手-" + installationId, Description = "LanShareAssistant:" + installationId, Executable = full, Arguments = "--tray", RunHighest = true };
        }
    }

    public sealed class CapabilityProbeInputs
    {
        public bool IsWindows10Or11 { get; set; }
        public bool Is64BitOperatingSystem { get; set; }
        public bool IsAdministrator { get; set; }
        public int FrameworkRelease { get; set; }
        public bool ServerServiceAvailable { get; set; }
        public bool Smb2Or3Available { get; set; }
        public bool Smb1Enabled { get; set; }
        public bool PrivateNetworkAvailable { get; set; }
        public bool FirewallComAvailable { get; set; }
        public bool TaskSchedulerComAvailable { get; set; }
        public bool SmbCimAvailable { get; set; }
        public bool PerformanceClassAvailable { get; set; }
        public bool SystemDataVolumeIsNtfs { get; set; }
        public int WindowsBuild { get; set; }

        /// <summary>
        /// These inputs pass every check. Because Smb1Enabled is false and build 22631 is not below
        /// 22000, neither conditional note is added.
        /// </summary>
        public static CapabilityProbeInputs AllAvailable()
        {
            return new CapabilityProbeInputs { IsWindows10Or11 = true, Is64BitOperatingSystem = true, IsAdministrator = true, FrameworkRelease = 528040, ServerServiceAvailable = true, Smb2Or3Available = true, Smb1Enabled = false, PrivateNetworkAvailable = true, FirewallComAvailable = true, TaskSchedulerComAvailable = true, SmbCimAvailable = true, PerformanceClassAvailable = true, SystemDataVolumeIsNtfs = true, WindowsBuild = 22631 };
        }
    }

    public sealed class WindowsCapabilityProbe
    {
        /// <summary>
        /// Entries are added in a fixed order. The SMB1 and Windows 10 lifecycle entries appear
        /// only when their condition holds, and they are always added with false in both flags.
        /// </summary>
        public CapabilityReport Evaluate(CapabilityProbeInputs value)
        {
            CapabilityReport report = new CapabilityReport();
            report.Add("Windows 10/11 x64", value.IsWindows10Or11 && value.Is64BitOperatingSystem, true, "需要 Windows 10/11 x64。");
            report.Add("管理员权限", value.IsAdministrator, true, "需要管理员权限。");
            // ReadFrameworkRelease returns 0 when the key is missing or unreadable, so that case
            // fails this check.
            report.Add(".NET Framework 4.8", value.FrameworkRelease >= 528040, true, "需要 .NET Framework 4.8。");
            report.Add("Server 服务", value.ServerServiceAvailable, true, "Windows 文件共享服务不可用。");
            report.Add("SMB2/3", value.Smb2Or3Available, true, "SMB2/3 不可用。");
            if (value.Smb1Enabled) report.Add("SMB1", false, false, "系统已启用 SMB1；本工具不会使用或修改它，建议管理员另行关闭。");
            report.Add("专用网络", value.PrivateNetworkAvailable, false, "当前未检测到专用网络；这不影响创建共享，防火墙规则会在设备连接到专用网络后生效。");
            report.Add("Windows 防火墙", value.FirewallComAvailable, true, "无法管理专用防火墙规则。");
            report.Add("稳定挂载目录", value.SystemDataVolumeIsNtfs, true, "系统数据卷必须为 NTFS。");
            report.Add("SMB 扩展安全信息", value.SmbCimAvailable, false, "SMB 扩展会话数据不可用。");
            report.Add("性能计数器", value.PerformanceClassAvailable, false, "SMB 读写速度不可用。");
            report.Add("登录启动", value.TaskSchedulerComAvailable, false, "无法创建登录启动任务。");
            // A build such as 19045 adds this note, while 22631 does not.
            if (value.WindowsBuild < 22000) report.Add("Windows 10 生命周期", false, false, "Windows 10 已结束常规支持，建议升级或使用扩展安全更新。");
            return report;
        }

        public CapabilityProbeInputs ReadCurrentMachine()
        {
            CapabilityProbeInputs value = new CapabilityProbeInputs();
            Version version = Environment.OSVersion.Version;
            value.WindowsBuild = version.Build;
            // On .NET Framework, Environment.OSVersion depends on the application manifest, so
            // without a matching manifest this can be false even on Windows 10 or 11.
            value.IsWindows10Or11 = version.Major == 10 && version.Build >= 10240;
            value.Is64BitOperatingSystem = Environment.Is64BitOperatingSystem;
            value.IsAdministrator = new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent()).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
            value.FrameworkRelease = ReadFrameworkRelease();
            value.ServerServiceAvailable = IsServerServiceRunning();
            // A missing SMB2 value counts as enabled and a missing SMB1 value as disabled. If
            // reading throws, both report false whatever the default.
            value.Smb2Or3Available = ReadServerBoolean("SMB2", true);
            value.Smb1Enabled = ReadServerBoolean("SMB1", false);
            // True when at least one connection profile has NetworkCategory 1; a WMI failure
            // counts as none.
            value.PrivateNetworkAvailable = QueryHasRows(@"\\.\ROOT\StandardCimv2", "SELECT InterfaceIndex FROM MSFT_NetConnectionProfile WHERE NetworkCategory = 1");
            value.FirewallComAvailable = Type.GetTypeFromProgID("HNetCfg.FwPolicy2", false) != null;
            value.TaskSchedulerComAvailable = Type.GetTypeFromProgID("Schedule.Service", false) != null;
            value.SmbCimAvailable = ClassExists(@"\\.\ROOT\Microsoft\Windows\SMB", "MSFT_SmbSession");
            value.PerformanceClassAvailable = ClassExists(@"\\.\ROOT\CIMV2", "Win32_PerfFormattedData_SmbServer_SMBServerShares");
            // The data volume is the drive root of the common application data folder. Any failure
            // to read its format counts as not NTFS.
            try { string systemDrive = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)); value.SystemDataVolumeIsNtfs = new DriveInfo(systemDrive).DriveFormat.Equals("NTFS", StringComparison.OrdinalIgnoreCase); }
            catch (Exception) { value.SystemDataVolumeIsNtfs = false; }
            return value;
        }

        private static int ReadFrameworkRelease()
        {
            // Registry64 makes a 32-bit process read the 64-bit hive. A missing key gives 0, and a
            // value that Convert cannot turn into an integer throws and also gives 0.
            try { using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full")) return key == null ? 0 : Convert.ToInt32(key.GetValue("Release", 0)); }
            catch (Exception) { return 0; }
        }

        private static bool ReadServerBoolean(string name, bool defaultValue)
        {
            try { using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters")) { object value = key == null ? null : key.GetValue(name); return value == null ? defaultValue : Convert.ToInt32(value) != 0; } }
            catch (Exception) { return false; }
        }

        private static bool IsServerServiceRunning()
        {
            // Only Running counts; a stopped, paused or absent service gives false.
            try { using (System.ServiceProcess.ServiceController service = new System.ServiceProcess.ServiceController("LanmanServer")) return service.Status == System.ServiceProcess.ServiceControllerStatus.Running; }
            catch (Exception) { return false; }
        }

        private static bool QueryHasRows(string scopePath, string query)
        {
            // The scope is connected before searching. A missing namespace, a failed query or zero
            // rows all return false.
            try { ManagementScope scope = new ManagementScope(scopePath); scope.Connect(); using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery(query))) using (ManagementObjectCollection rows = searcher.Get()) return rows.Count != 0; }
            catch (Exception) { return false; }
        }

        private static bool ClassExists(string scopePath, string className)
        {
            // The class name is inserted into the WQL text unquoted and unescaped. The meta_class
            // query returns a row only when the namespace defines that class.
            return QueryHasRows(scopePath, "SELECT * FROM meta_class WHERE __CLASS = '" + className + "'");
        }
    }
}
