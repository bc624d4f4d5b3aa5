/*
 * Picks a demo or production composition from the --demo argument. Run then sets process-wide TLS
 * and revocation-check settings, builds the main form and runs the message loop. Composition is
 * passed as a delegate, so failures while building it land in Run's catch.
 */
using System;
using System.Windows.Forms;

namespace LanShareAssistant
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            bool demoMode = Array.Exists(Environment.GetCommandLineArgs(), value => value.Equals("--demo", StringComparison.OrdinalIgnoreCase));
            Run(() => demoMode
                    ? ApplicationComposition.ForDemo()
                    : ApplicationComposition.ForProduction());
        }

        internal static void Run(Func<ApplicationComposition> compose)
        {
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.SystemDefault;
            System.Net.ServicePointManager.CheckCertificateRevocationList = true;
            System.Windows.Forms.Application.EnableVisualStyles();
            // This must run before any window is created, so it comes before composition.
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            var appArguments = Environment.GetCommandLineArgs();
            try
            {
                // The composition is disposed when the message loop ends or when an exception
                // escapes.
                using (var composition = compose())
                {
                    var form = composition.CreateMainForm();
                    bool startInTray = Array.Exists(appArguments, value => value.Equals("--tray", StringComparison.OrdinalIgnoreCase));
                    // --tray is checked separately from --demo, and both are matched ignoring
                    // case.
                    if (startInTray) composition.StartInTray(form);
                    System.Windows.Forms.Application.Run(form);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("程序未能安全启动或运行。请检查系统权限和状态目录。\r\n\r\n" + ex.Message, "局域网共享助手", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Environment.ExitCode = 1;
            }
        }

    }
}
