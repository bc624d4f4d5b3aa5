/*
 * Builds and runs the whole LAN share assistant. Factory methods create the state store, the audit
 * log, the gateways, the coordinators and the update checker. CreateMainForm then builds the UI
 * pages and connects their events to the handlers below. Handlers that change accounts, shares,
 * sessions or the startup task run their gateway work on thread-pool threads through
 * RunOperationAsync, then use TryBeginInvoke to return to the UI thread, where they write audit
 * entries and refresh the pages from a fresh state load. In production mode a monitoring
 * coordinator posts runtime snapshots to the UI thread, a device watcher reconciles USB-backed
 * shares, and a timer polls for updates. The production flag and the recoveryBlocked lock gate the
 * handlers shown here that change Windows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using LanShareAssistant.Application.Accounts;
using LanShareAssistant.Application.Devices;
using LanShareAssistant.Application.Diagnostics;
using LanShareAssistant.Application.Monitoring;
using LanShareAssistant.Application.Shares;
using LanShareAssistant.Application.Transactions;
using LanShareAssistant.Application.Updates;
using LanShareAssistant.Application.Validation;
using LanShareAssistant.Contracts;
using LanShareAssistant.Domain;
using LanShareAssistant.Infrastructure.Accounts;
using LanShareAssistant.Infrastructure.Devices;
using LanShareAssistant.Infrastructure.Monitoring;
using LanShareAssistant.Infrastructure.Network;
using LanShareAssistant.Infrastructure.Runtime;
using LanShareAssistant.Infrastructure.Sharing;
using LanShareAssistant.Infrastructure.Storage;
using LanShareAssistant.Infrastructure.Updates;
using LanShareAssistant.UI.Accounts;
using LanShareAssistant.UI.Dashboard;
using LanShareAssistant.UI.Dialogs;
using LanShareAssistant.UI.Settings;
using LanShareAssistant.UI.Shares;
using LanShareAssistant.UI.Shell;
using LanShareAssistant.UI.Tray;
using LanShareAssistant.UI.Theme;
using LanShareAssistant.UI.Updates;
using LanShareAssistant.UI.Wizard;

namespace LanShareAssistant
{
    /// <summary>
    /// Holds every long-lived service, UI page and background worker for one run of the program.
    /// The page fields are filled by CreateMainForm, and the event handlers expect those pages to
    /// exist, so CreateMainForm must run before any UI event fires.
    /// </summary>
    public sealed class ApplicationComposition : IDisposable, IApplicationLifetime
    {
        /// <summary>
        /// False for ForTests and ForDemo. In that mode every coordinator and gateway field is
        /// null, so handlers return before touching them, and Dispose deletes stateRoot.
        /// </summary>
        private readonly bool production;
        /// <summary>
        /// Directory that holds state.json, recovery.json and the Logs folder. ExportDiagnostics
        /// reads the last two straight from here.
        /// </summary>
        private readonly string stateRoot;
        private readonly IStateStore stateStore;
        private readonly IAuditLog auditLog;
        private readonly AccountCoordinator accounts;
        private readonly ShareCoordinator shares;
        private readonly ShareRemovalCoordinator shareRemoval;
        private readonly SharePermissionCoordinator sharePermissions;
        private readonly ExitRecoveryCoordinator exitRecovery;
        /// <summary>
        /// The same instance is handed to ShareRemovalCoordinator. ApplySnapshot sets its Current,
        /// so removal-impact checks see the most recent runtime snapshot.
        /// </summary>
        private readonly SnapshotShareImpactProbe impactProbe;
        private readonly IVolumeGateway volumeGateway;
        private readonly ISmbShareGateway smbGateway;
        private readonly IFirewallGateway firewallGateway;
        private readonly ISessionGateway sessionGateway;
        private readonly IOpenFileGateway openFileGateway;
        private readonly ISmbSecurityGateway smbSecurityGateway;
        private readonly IPerformanceGateway performanceGateway;
        private readonly TargetPathValidator targetPaths;
        private readonly IStartupGateway startupGateway;
        private readonly StartupTaskSpec startupSpec;
        /// <summary>
        /// Never null after construction, because the constructor substitutes an empty report.
        /// </summary>
        private readonly CapabilityReport capabilities;
        /// <summary>
        /// Fixed at construction from the recovery journal. While it is true, CanModify refuses
        /// every change and USB reconciliation is skipped.
        /// </summary>
        private readonly bool recoveryBlocked;
        private readonly DeviceRecoveryCoordinator deviceRecovery;
        private readonly UpdateCoordinator updates;
        /// <summary>
        /// Guards deviceIssues and auditIssue. Thread-pool work writes them (device reconciliation,
        /// audit writes from background operations), and ApplySnapshot reads them on the UI thread.
        /// </summary>
        private readonly object deviceIssueSync = new object();
        /// <summary>
        /// Replaced as a whole list after each reconciliation and never changed in place, so a
        /// reader holding the lock always sees one complete result.
        /// </summary>
        private List<string> deviceIssues = new List<string>();
        /// <summary>
        /// Message from the most recent failed audit write. The next successful write clears it.
        /// </summary>
        private string auditIssue;
        private MonitoringCoordinator monitoring;
        private MainForm mainForm;
        private OperationsDashboardControl operationsPage;
        private CardDashboardControl cardsPage;
        private DashboardViewModel dashboardModel;
        private readonly DashboardSubscription dashboardSubscription = new DashboardSubscription();
        private ShareDetailControl sharePage;
        private AccountCenterControl accountPage;
        private LogsSettingsControl settingsPage;
        private RuntimeLogControl logPage;
        /// <summary>
        /// Starts as an empty snapshot stamped with the current time, so pages, impact counts and
        /// exit summaries have a value before the first monitoring tick.
        /// </summary>
        private RuntimeSnapshot latestSnapshot = new RuntimeSnapshot { CollectedAt = DateTime.UtcNow };
        private NotifyIcon trayIcon;
        private DeviceChangeWatcher deviceWatcher;
        /// <summary>
        /// 0/1 flag switched with Interlocked.CompareExchange, so only one USB reconciliation runs
        /// at a time.
        /// </summary>
        private int deviceRecoveryRunning;
        /// <summary>
        /// 0/1 flag that lets only one update check run at a time, whether it comes from the timer
        /// or from the user.
        /// </summary>
        private int updateCheckRunning;
        private System.Threading.Timer updateTimer;
        /// <summary>
        /// Release version for which an automatic check already showed the dialog. Later timer
        /// ticks that report the same version only update the status.
        /// </summary>
        private string notifiedUpdateVersion;
        /// <summary>
        /// Set once closing has been approved, so any later FormClosing for the same shutdown
        /// passes straight through HandleClosing.
        /// </summary>
        private bool exiting;
        /// <summary>
        /// Set by the tray's exit item so that the next close skips the close-to-tray path.
        /// HandleClosing resets it.
        /// </summary>
        private bool forceExitRequested;

        /// <summary>
        /// Only the static factories call this constructor. It stores the dependencies they built
        /// and creates no services itself.
        /// </summary>
        private ApplicationComposition(
            bool production,
            string stateRoot,
            IStateStore stateStore,
            IAuditLog auditLog,
            AccountCoordinator accounts,
            ShareCoordinator shares,
            ShareRemovalCoordinator shareRemoval,
            SharePermissionCoordinator sharePermissions,
            ExitRecoveryCoordinator exitRecovery,
            SnapshotShareImpactProbe impactProbe,
            IVolumeGateway volumeGateway,
            ISmbShareGateway smbGateway,
            IFirewallGateway firewallGateway,
            ISessionGateway sessionGateway,
            IOpenFileGateway openFileGateway,
            ISmbSecurityGateway smbSecurityGateway,
            IPerformanceGateway performanceGateway,
            TargetPathValidator targetPaths,
            IStartupGateway startupGateway,
            StartupTaskSpec startupSpec,
            CapabilityReport capabilities,
            bool recoveryBlocked,
            DeviceRecoveryCoordinator deviceRecovery,
            UpdateCoordinator updates)
        {
            this.production = production;
            this.stateRoot = stateRoot;
            this.stateStore = stateStore;
            this.auditLog = auditLog;
            this.accounts = accounts;
            this.shares = shares;
            this.shareRemoval = shareRemoval;
            this.sharePermissions = sharePermissions;
            this.exitRecovery = exitRecovery;
            this.impactProbe = impactProbe;
            this.volumeGateway = volumeGateway;
            this.smbGateway = smbGateway;
            this.firewallGateway = firewallGateway;
            this.sessionGateway = sessionGateway;
            this.openFileGateway = openFileGateway;
            this.smbSecurityGateway = smbSecurityGateway;
            this.performanceGateway = performanceGateway;
            this.targetPaths = targetPaths;
            this.startupGateway = startupGateway;
            this.startupSpec = startupSpec;
            // Substitutes an empty report so capability checks never dereference a null report.
            this.capabilities = capabilities ?? new CapabilityReport();
            this.recoveryBlocked = recoveryBlocked;
            this.deviceRecovery = deviceRecovery;
            this.updates = updates;
        }

        /// <summary>
        /// Creates the state directory under common application data and applies
        /// StateDirectorySecurity to it before any file is opened there. It then passes the real
        /// Windows gateways to ForHost.
        /// </summary>
        public static ApplicationComposition ForProduction()
        {
            string root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "LanShareAssistant");
            new StateDirectorySecurity().Ensure(root);
            // The Windows folder gives both its drive root and the folder itself to the path
            // validator, together with the Program Files and common application data folders.
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            return ForHost(
                root,
                new WindowsLocalAccountGateway(),
                new WindowsLogonRightsGateway(),
                new WindowsVolumeGateway(Path.Combine(root, "Mounts")),
                new WindowsSmbShareGateway(),
                new WindowsFileSystemAclGateway(),
                new WindowsFirewallGateway(),
                new WindowsSessionGateway(),
                new WindowsSmbOpenFileGateway(),
                new WindowsSmbSecurityGateway(),
                new WindowsPerformanceGateway(),
                new WindowsStartupGateway(),
                new WindowsCapabilityProbe().ReadCurrentMachine(),
                new TargetPathValidator(
                    Path.GetPathRoot(windows),
                    windows,
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)),
                new HttpUpdateGateway("https://updates.example/share/releases/latest.json"));
        }

        /// <summary>
        /// Composition root that takes every gateway as a parameter, so a host can substitute its
        /// own implementations. The state store, audit log and recovery journal all live under root
        /// (state.json, Logs/audit.jsonl, recovery.json). The result always runs in production
        /// mode.
        /// </summary>
        public static ApplicationComposition ForHost(
            string root,
            ILocalAccountGateway accountGateway,
            ILogonRightsGateway logonRights,
            IVolumeGateway volumes,
            ISmbShareGateway smb,
            IFileSystemAclGateway acl,
            IFirewallGateway firewall,
            ISessionGateway sessions,
            IOpenFileGateway openFiles,
            ISmbSecurityGateway smbSecurity,
            IPerformanceGateway performance,
            IStartupGateway startup,
            CapabilityProbeInputs capabilityInputs,
            TargetPathValidator targetPaths,
            IUpdateGateway updateGateway)
        {
            JsonStateStore state = new JsonStateStore(Path.Combine(root, "state.json"));
            JsonAuditLog audit = new JsonAuditLog(Path.Combine(root, "Logs", "audit.jsonl"));
            AccountCoordinator accountCoordinator = new AccountCoordinator(accountGateway, logonRights);
            // One journal instance is shared by share creation, removal and permission changes,
            // and it is also read here to decide whether modifications start locked.
            RecoveryJournal journal = new RecoveryJournal(Path.Combine(root, "recovery.json"));
            ShareCoordinator coordinator = new ShareCoordinator(volumes, acl, smb, firewall, new WindowsShareVerifier(smb), state, journal, targetPaths);
            SnapshotShareImpactProbe impactProbe = new SnapshotShareImpactProbe();
            ShareRemovalCoordinator removal = new ShareRemovalCoordinator(smb, acl, volumes, firewall, state, impactProbe, journal);
            SharePermissionCoordinator permissions = new SharePermissionCoordinator(smb, acl, state, journal);
            // The exit-recovery coordinator gets the firewall rule built from the "default" name.
            // BuildCommands and RemoveSelectedShare rebuild the same spec with the same name.
            ExitRecoveryCoordinator exitRecovery = new ExitRecoveryCoordinator(smb, accountCoordinator, firewall, state, new FirewallRuleBuilder().Build("default"));
            // The startup task spec points at the running executable, and ApplyCapabilityStatus
            // compares the installed task against this spec.
            StartupTaskSpec startupSpec = new StartupTaskSpecBuilder().Build("default", System.Windows.Forms.Application.ExecutablePath);
            CapabilityReport capabilities = new WindowsCapabilityProbe().Evaluate(capabilityInputs);
            DeviceRecoveryCoordinator recovery = new DeviceRecoveryCoordinator(volumes, smb, new WindowsShareVerifier(smb), new WindowsPathProbe());
            // If the journal cannot be read at all, that counts as blocked too, so an unreadable
            // journal locks modifications just as an unfinished transaction does.
            bool recoveryBlocked = false;
            try { recoveryBlocked = journal.HasIncompleteTransactions(); }
            catch (Exception) { recoveryBlocked = true; }
            // The running assembly's version is the baseline UpdateCoordinator compares published
            // releases against.
            Version currentVersion = Assembly.GetExecutingAssembly().GetName().Version;
            UpdateCoordinator updateCoordinator = new UpdateCoordinator(updateGateway, currentVersion);
            return new ApplicationComposition(
                true,
                root,
                state,
                audit,
                accountCoordinator,
                coordinator,
                removal,
                permissions,
                exitRecovery,
                impactProbe,
                volumes,
                smb,
                firewall,
                sessions,
                openFiles,
                smbSecurity,
                performance,
                targetPaths,
                startup,
                startupSpec,
                capabilities,
                recoveryBlocked,
                recovery,
                updateCoordinator);
        }

        /// <summary>
        /// Creates an isolated state directory under the temp folder with a new GUID in its name,
        /// so parallel runs do not share state. Every gateway and coordinator is null and
        /// production is false. Capabilities are evaluated as if everything were available, and
        /// Dispose removes the directory.
        /// </summary>
        public static ApplicationComposition ForTests()
        {
            string root = Path.Combine(Path.GetTempPath(), "lsa-ui-test-" + Guid.NewGuid());
            Directory.CreateDirectory(root);
            JsonStateStore state = new JsonStateStore(Path.Combine(root, "state.json"));
            JsonAuditLog audit = new JsonAuditLog(Path.Combine(root, "Logs", "audit.jsonl"));
            WindowsCapabilityProbe probe = new WindowsCapabilityProbe();
            return new ApplicationComposition(
                false,
                root,
                state,
                audit,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                probe.Evaluate(CapabilityProbeInputs.AllAvailable()),
                false,
                null,
                null);
        }

        /// <summary>
        /// Starts from ForTests and seeds its state with one account, one share granting that
        /// account read-only access, and a prepared runtime snapshot, so the UI shows realistic
        /// data without calling Windows.
        /// </summary>
        public static ApplicationComposition ForDemo()
        {
            ApplicationComposition result = ForTests();
            ManagedAccount account = new ManagedAccount
            {
                AccountId = Guid.NewGuid(),
                Sid = "S-1-5-21-1000-1000-1000-1001",
                UserName = "share_demo",
                DisplayName = "演示只读账号",
                Enabled = true,
                InteractiveLogonDenied = true,
                CreatedByTool = true,
            };
            ManagedShare share = new ManagedShare
            {
                ShareId = Guid.NewGuid(),
                ShareName = "演示资料",
                Description = "不会修改 Windows 的演示数据",
                StableTargetPath = @"D:\演示资料",
                LastKnownAbsolutePath = @"D:\演示资料",
            };
            // The assignment links to the account by SID. RefreshAccounts and ShowConnectionGuide
            // use that link to pair accounts with shares.
            share.Assignments.Add(new ShareAssignment { AccountSid = account.Sid, Access = AccessLevel.ReadOnly });
            AppState state = new AppState();
            state.Accounts.Add(account);
            state.Shares.Add(share);
            // Saved through the store because every page reads state via stateStore.Load rather
            // than from memory.
            result.stateStore.Save(state);
            // Assigned directly because no monitoring runs outside production. CreateMainForm
            // pushes this snapshot to the pages once.
            result.latestSnapshot = new RuntimeSnapshot
            {
                CollectedAt = DateTime.UtcNow,
                PerformanceAvailable = true,
                Sessions = new List<SessionState>
                {
                    new SessionState { SessionId = "42", ClientName = "OFFICE-DEMO", ClientAddress = "192.168.1.x", UserName = "share_demo", ConnectedDuration = TimeSpan.FromMinutes(18), OpenFileCount = 1, Dialect = "3.1.1", Signed = true },
                },
                OpenFiles = new List<OpenFileState>
                {
                    new OpenFileState { FileId = 7, SessionId = 42, Path = @"D:\演示资料\示例.docx", ShareRelativePath = "示例.docx", UserName = "share_demo", ClientName = "OFFICE-DEMO" },
                },
                Performance = new List<SharePerformanceSample>
                {
                    new SharePerformanceSample { ShareName = "演示资料", CollectedAt = DateTime.UtcNow, ReadBytesPerSecond = 131072, WriteBytesPerSecond = 24576 },
                },
            };
            return result;
        }

        /// <summary>
        /// Returns the cached form on later calls. Otherwise it builds the pages, wires their
        /// events and loads the initial data. The dashboard model is created before
        /// BuildDashboardHost because that method reads the model's Mode.
        /// </summary>
        public MainForm CreateMainForm()
        {
            if (mainForm != null) return mainForm;
            mainForm = new MainForm();
            if (!production) mainForm.Text += " — 演示数据（不会修改 Windows）";
            mainForm.SetUpdateStatus(production ? "检查更新" : "演示模式", production ? StatusKind.Normal : StatusKind.Info, false);

            operationsPage = new OperationsDashboardControl();
            cardsPage = new CardDashboardControl();
            // The model loads its saved mode through StateDashboardSettings and receives
            // DashboardSnapshot values through dashboardSubscription, which PublishDashboard
            // feeds.
            dashboardModel = new DashboardViewModel(new StateDashboardSettings(stateStore), dashboardSubscription);
            // On every model change, both dashboard views are re-applied and only the one matching
            // the current mode stays visible.
            dashboardModel.Changed += delegate
            {
                operationsPage.Apply(dashboardModel);
                cardsPage.Apply(dashboardModel);
                operationsPage.Visible = dashboardModel.Mode == DashboardMode.Operations;
                cardsPage.Visible = dashboardModel.Mode == DashboardMode.Cards;
            };
            // BuildDashboardHost uses operationsPage, cardsPage and dashboardModel, so all three
            // must be assigned before this call.
            mainForm.RegisterPage("overview", BuildDashboardHost());

            sharePage = new ShareDetailControl();
            sharePage.ConnectionGuideRequested += delegate { ShowConnectionGuide(); };
            sharePage.EditPermissionsRequested += delegate { EditSelectedPermissions(); };
            sharePage.RepairRequested += delegate { CheckAndRepairSelectedShare(); };
            sharePage.RemoveRequested += delegate { RemoveSelectedShare(); };
            // The selection is read when the event fires, not when the handler is attached, so the
            // handler acts on whatever row is selected at that moment.
            sharePage.DisconnectRequested += delegate { DisconnectSession(sharePage.SelectedSession); };
            sharePage.CloseFileRequested += delegate { CloseOpenFile(sharePage.SelectedFile); };
            operationsPage.DisconnectRequested += delegate { DisconnectSession(operationsPage.SelectedSession); };
            operationsPage.CloseFileRequested += delegate { CloseOpenFile(operationsPage.SelectedFile); };
            mainForm.RegisterPage("shares", sharePage);

            accountPage = new AccountCenterControl();
            mainForm.RegisterPage("accounts", accountPage);
            logPage = new RuntimeLogControl(auditLog);
            mainForm.RegisterPage("logs", logPage);
            settingsPage = new LogsSettingsControl();
            mainForm.RegisterPage("settings", settingsPage);
            // Fills the account list from state before the account buttons are wired.
            RefreshAccounts(accountPage);
            accountPage.AddAccountRequested += delegate { ShowAccountDialog(accountPage); };
            accountPage.ResetPasswordRequested += delegate { ResetSelectedPassword(); };
            accountPage.ToggleStatusRequested += delegate { ToggleSelectedAccount(); };
            accountPage.DeleteAccountRequested += delegate { DeleteSelectedAccount(); };

            // The page works in milliseconds but settings store seconds. For example, 5000 ms is
            // saved as 5, and 2500 ms is saved as 2 because integer division drops the remainder.
            // Monitoring then restarts with the exact millisecond value; outside production the
            // restart does nothing.
            settingsPage.RefreshIntervalChanged += delegate
            {
                SavePreference(value => value.RefreshIntervalSeconds = settingsPage.RefreshIntervalMilliseconds / 1000);
                RestartMonitoring(settingsPage.RefreshIntervalMilliseconds);
            };
            settingsPage.CloseBehaviorChanged += delegate
            {
                SavePreference(value => value.CloseToTray = settingsPage.CloseToTray);
            };
            settingsPage.StartupChanged += delegate { ChangeStartupSetting(); };
            settingsPage.ExportDiagnosticRequested += delegate { ExportDiagnostics(); };
            // One load supplies both the initial settings-page values and the monitoring interval
            // used further down. Seconds are multiplied back to milliseconds, so a stored 5
            // becomes 5000.
            AppState settings = stateStore.Load();
            settingsPage.ApplyPreferences(settings.Settings.RefreshIntervalSeconds * 1000, settings.Settings.CloseToTray);
            // Needs settingsPage, which was just created, to show capability and startup-task
            // state.
            ApplyCapabilityStatus();

            // In demo mode the wizard opens without checks. In production CanCreateShare may show
            // a message and refuse.
            mainForm.CreateShareRequested += delegate { if (!production || CanCreateShare()) ShowShareWizard(); };
            mainForm.CheckForUpdatesRequested += delegate { CheckForUpdates(true); };
            mainForm.FormClosing += HandleClosing;
            // Startup warnings and the exit-recovery prompt wait until the form is visible so
            // their message boxes have a visible owner. The periodic update check starts only in
            // production.
            mainForm.Shown += delegate
            {
                ShowStartupWarnings();
                ShowPendingExitRecovery();
                if (production) StartUpdateChecks();
            };
            // Fills the pages from the current snapshot: empty in production, the prepared demo
            // data otherwise.
            ApplyRuntimeToPages(latestSnapshot);
            // Without monitoring, the dashboard would never be published, so demo mode publishes
            // once and counts every share as healthy.
            if (!production)
            {
                AppState state = stateStore.Load();
                PublishDashboard(latestSnapshot, state, new ShareHealth { Healthy = state.Shares.Count });
            }
            // The monitoring coordinator and USB device watcher use real gateways, so they start
            // only in production.
            if (production)
            {
                StartMonitoring(settings.Settings.RefreshIntervalSeconds * 1000);
                StartDeviceWatcher();
            }
            return mainForm;
        }

        /// <summary>
        /// Creates the tray icon right away. On the form's first Shown, the form leaves the taskbar
        /// and hides, so the program starts in the tray while the form still gets its window
        /// handle.
        /// </summary>
        public void StartInTray(MainForm form)
        {
            EnsureTray(form);
            form.Shown += delegate
            {
                form.ShowInTaskbar = false;
                form.Hide();
            };
        }

        /// <summary>
        /// Builds the dashboard tab: a bar with two mode buttons above a panel that stacks both
        /// dashboard views. Each button switches the model's mode and then recolors both buttons.
        /// </summary>
        private Control BuildDashboardHost()
        {
            Panel host = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Canvas };
            // RightToLeft flow places the first added control at the right edge. Cards is added
            // first below, so the buttons read "operations" then "cards" from left to right.
            FlowLayoutPanel switcher = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 48,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                BackColor = UiTheme.Canvas,
                Padding = new Padding(0, 0, 0, 10),
            };
            Button operations = new ThemeButton { Text = "运行状态", Width = 108, Height = 34, Tag = "segment:dashboard-operations" };
            Button cards = new ThemeButton { Text = "资源卡片", Width = 108, Height = 34, Tag = "segment:dashboard-cards" };
            // The button for the active mode gets the Selection background and Primary text; the
            // other gets Surface and Muted.
            Action updateSwitcher = delegate
            {
                bool isOperations = dashboardModel.Mode == DashboardMode.Operations;
                operations.BackColor = isOperations ? UiTheme.Selection : UiTheme.Surface;
                operations.ForeColor = isOperations ? UiTheme.Primary : UiTheme.Muted;
                cards.BackColor = isOperations ? UiTheme.Surface : UiTheme.Selection;
                cards.ForeColor = isOperations ? UiTheme.Muted : UiTheme.Primary;
            };
            operations.Click += delegate { dashboardModel.SwitchTo(DashboardMode.Operations); updateSwitcher(); };
            cards.Click += delegate { dashboardModel.SwitchTo(DashboardMode.Cards); updateSwitcher(); };
            switcher.Controls.Add(cards);
            switcher.Controls.Add(operations);

            Panel pages = new Panel { Dock = DockStyle.Fill };
            operationsPage.Dock = DockStyle.Fill;
            cardsPage.Dock = DockStyle.Fill;
            pages.Controls.Add(operationsPage);
            pages.Controls.Add(cardsPage);
            // Visibility and button colors are set here directly because the model's Changed
            // handler does not run until the first switch or publish.
            operationsPage.Visible = dashboardModel.Mode == DashboardMode.Operations;
            cardsPage.Visible = dashboardModel.Mode == DashboardMode.Cards;
            updateSwitcher();
            // WinForms lays out docked controls from the last added to the first. Adding the Fill
            // panel before the Top bar lets the bar take its 48 pixels first and the pages fill
            // the rest.
            host.Controls.Add(pages);
            host.Controls.Add(switcher);
            return host;
        }

        /// <summary>
        /// Must be called on the UI thread, because the WindowsFormsSynchronizationContext created
        /// here posts back to the thread that created it. The snapshot callback runs on the
        /// monitoring side, so share health, which queries volumes and SMB, is collected there.
        /// Only ApplySnapshot is posted to the UI. Monitoring errors are ignored by the empty
        /// handler.
        /// </summary>
        private void StartMonitoring(int intervalMilliseconds)
        {
            WindowsFormsSynchronizationContext uiContext = new WindowsFormsSynchronizationContext();
            monitoring = new MonitoringCoordinator(
                sessionGateway,
                openFileGateway,
                smbSecurityGateway,
                performanceGateway,
                new SystemClock(),
                null,
                snapshot =>
                {
                    ShareHealth health = CollectShareHealth();
                    uiContext.Post(_ => ApplySnapshot(snapshot, health), null);
                },
                error => { },
                intervalMilliseconds);
        }

        /// <summary>
        /// Runs at most one timer. The first check fires 3 seconds after start, then one runs every
        /// minute. The timer callback runs on a thread-pool thread, which is why CheckForUpdates
        /// marshals all UI work.
        /// </summary>
        private void StartUpdateChecks()
        {
            if (updates == null || updateTimer != null) return;
            updateTimer = new System.Threading.Timer(
                delegate { CheckForUpdates(false); },
                null,
                TimeSpan.FromSeconds(3),
                TimeSpan.FromMinutes(1));
        }

        /// <summary>
        /// Without an update coordinator (demo mode), only an interactive request gets a message.
        /// Otherwise a single-flight flag lets one check run, the network call runs on the thread
        /// pool, and every UI change is marshaled to mainForm. Automatic checks show the dialog
        /// once per new version; interactive checks always show it.
        /// </summary>
        private void CheckForUpdates(bool interactive)
        {
            if (updates == null)
            {
                if (interactive)
                {
                    MessageBox.Show(mainForm, "演示模式不会连接更新服务器。", "软件更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                return;
            }
            // If another check holds the flag, the call returns at once. An interactive request
            // still shows the busy status so the click is visibly acknowledged.
            if (Interlocked.CompareExchange(ref updateCheckRunning, 1, 0) != 0)
            {
                if (interactive) mainForm.SetUpdateStatus("正在检查…", StatusKind.Busy, false);
                return;
            }
            // The status update is marshaled because this method may be running on the timer's
            // thread.
            TryBeginInvoke(mainForm, () => mainForm.SetUpdateStatus("正在检查…", StatusKind.Busy, false));
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                OperationResult<UpdateCheck> checkOutcome;
                // Exceptions from the check become a failure result, so the flag below is always
                // released.
                try { checkOutcome = updates.Check(); }
                catch (Exception exception) { checkOutcome = OperationResult<UpdateCheck>.Failure("UPDATE_CHECK_FAILED", exception.Message); }
                // The flag is released before the result is shown, so the next timer tick can
                // start a check while an update dialog is still open.
                Interlocked.Exchange(ref updateCheckRunning, 0);
                TryBeginInvoke(mainForm, () =>
                {
                    if (!checkOutcome.Succeeded)
                    {
                        mainForm.SetUpdateStatus("更新检查失败", StatusKind.Warning, false);
                        if (interactive) MessageBox.Show(mainForm, checkOutcome.Message, "更新检查失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    UpdateCheck result = checkOutcome.Value;
                    // When no update is found, the status changes quietly for timer checks. A
                    // user-requested check also opens the dialog, which shows the up-to-date
                    // result.
                    if (!result.UpdateAvailable)
                    {
                        mainForm.SetUpdateStatus("已是最新版", StatusKind.Normal, false);
                        if (interactive)
                        {
                            using (UpdateDialog dialog = new UpdateDialog(result, updates.Gateway))
                                dialog.ShowDialog(mainForm);
                        }
                        return;
                    }
                    // The third argument to SetUpdateStatus is true only on this path, where a
                    // newer release exists.
                    string version = result.Release.Version;
                    mainForm.SetUpdateStatus("新版本 " + version, StatusKind.Busy, true);
                    // Case-insensitive comparison against the last notified version. For example,
                    // the first automatic check that finds "2.0" shows the dialog and records it;
                    // later ticks that report "2.0" only update the status; "2.1" shows the dialog
                    // again.
                    if (interactive || !string.Equals(notifiedUpdateVersion, version, StringComparison.OrdinalIgnoreCase))
                    {
                        notifiedUpdateVersion = version;
                        using (UpdateDialog dialog = new UpdateDialog(result, updates.Gateway))
                            dialog.ShowDialog(mainForm);
                    }
                });
            });
        }

        /// <summary>
        /// Disposes the old coordinator and starts a new one with the new interval. It does nothing
        /// in demo mode, where no monitoring exists.
        /// </summary>
        private void RestartMonitoring(int intervalMilliseconds)
        {
            if (!production) return;
            DisposeMonitoring();
            monitoring = null;
            StartMonitoring(intervalMilliseconds);
        }

        /// <summary>
        /// Puts each managed share into one of three groups. A USB-backed share whose volume GUID
        /// is not among the listed volumes is Offline. A share whose SMB record is missing, points
        /// elsewhere, or whose folder is gone is Error. Anything else is Healthy. This runs on the
        /// monitoring side, not the UI thread.
        /// </summary>
        private ShareHealth CollectShareHealth()
        {
            ShareHealth result = new ShareHealth();
            try
            {
                AppState state = stateStore.Load();
                IList<VolumeState> volumes = volumeGateway.List();
                foreach (ManagedShare managed in state.Shares)
                {
                    // A share counts as USB-backed when it has a volume with a stable mount path.
                    // ReconcileUsbSharesAsync and InspectShare use the same test.
                    bool usbBacked = managed.Volume != null && !string.IsNullOrWhiteSpace(managed.Volume.StableMountPath);
                    // Volume GUIDs are compared case-insensitively. Listed volumes without an
                    // identity never match.
                    if (usbBacked && !volumes.Any(volume => volume.Identity != null && string.Equals(volume.Identity.VolumeGuid, managed.Volume.VolumeGuid, StringComparison.OrdinalIgnoreCase)))
                    {
                        result.Offline++;
                        continue;
                    }
                    SmbShareState smb = smbGateway.Find(managed.ShareName);
                    if (smb == null || !PathsEqual(smb.TargetPath, managed.StableTargetPath) || !Directory.Exists(managed.StableTargetPath))
                    {
                        result.Error++;
                    }
                    else
                    {
                        result.Healthy++;
                    }
                }
            }
            catch (Exception exception)
            {
                // On failure, shares not yet counted are added to Error. For example, with 5
                // shares of which 2 were Healthy and 1 Offline before the exception, Error becomes
                // max(0, 5-2-1) = 2. If reloading state also fails, total stays at the counted sum
                // and Error is unchanged.
                result.ErrorMessage = "共享健康检查失败：" + exception.Message;
                int total = result.Healthy + result.Offline + result.Error;
                try { total = stateStore.Load().Shares.Count; } catch (Exception) { }
                result.Error = Math.Max(result.Error, total - result.Healthy - result.Offline);
            }
            return result;
        }

        /// <summary>
        /// Empty or null on either side never matches. Trailing separators are trimmed and case is
        /// ignored, so "D:\Data\" equals "d:\data". No other normalization is done.
        /// </summary>
        private static bool PathsEqual(string left, string right)
        {
            if (string.IsNullOrEmpty(left) || string.IsNullOrEmpty(right)) return false;
            return left.TrimEnd(Path.DirectorySeparatorChar).Equals(right.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Runs on the UI thread for each monitoring tick. It adds the health error, device issues
        /// and audit issue to the snapshot's AccessIssues, skipping device and audit messages
        /// already present, and then pushes the snapshot to every page.
        /// </summary>
        private void ApplySnapshot(RuntimeSnapshot snapshot, ShareHealth health)
        {
            latestSnapshot = snapshot;
            if (!string.IsNullOrWhiteSpace(health.ErrorMessage)) snapshot.AccessIssues.Add(health.ErrorMessage);
            // The device and audit issues are read under the same lock their writers use, so a
            // list being replaced is never read half-built.
            lock (deviceIssueSync)
            {
                foreach (string issue in deviceIssues)
                {
                    if (!snapshot.AccessIssues.Contains(issue)) snapshot.AccessIssues.Add(issue);
                }
                if (!string.IsNullOrWhiteSpace(auditIssue) && !snapshot.AccessIssues.Contains(auditIssue))
                    snapshot.AccessIssues.Add(auditIssue);
            }
            // Later share-removal confirmations count sessions and open files from this snapshot.
            if (impactProbe != null) impactProbe.Current = snapshot;
            AppState state = stateStore.Load();
            PublishDashboard(snapshot, state, health);
            operationsPage.ApplyRuntime(snapshot, state);
            cardsPage.ApplyRuntime(state, snapshot);
            sharePage.Apply(state, snapshot);
            logPage.Apply(snapshot);
        }

        /// <summary>
        /// Starts at most once, only in production and only when a recovery coordinator exists.
        /// After subscribing it runs one reconciliation so shares of already attached drives are
        /// checked right away. If the watcher cannot be created, a message is stored as a device
        /// issue and appears with the next snapshot.
        /// </summary>
        private void StartDeviceWatcher()
        {
            if (!production || deviceRecovery == null || deviceWatcher != null) return;
            try
            {
                deviceWatcher = new DeviceChangeWatcher();
                deviceWatcher.VolumesChanged += delegate { ReconcileUsbSharesAsync(); };
                ReconcileUsbSharesAsync();
            }
            catch (Exception exception)
            {
                lock (deviceIssueSync) deviceIssues = new List<string> { "USB 设备变更监听不可用：" + exception.Message };
            }
        }

        /// <summary>
        /// Skipped entirely while recovery is blocked. When a reconciliation is already running,
        /// the call returns and the change is not queued. On a pool thread, each USB-backed share
        /// goes through deviceRecovery.Reconcile, and every result other than Online becomes an
        /// issue line prefixed with the share name.
        /// </summary>
        private void ReconcileUsbSharesAsync()
        {
            if (recoveryBlocked) return;
            if (Interlocked.CompareExchange(ref deviceRecoveryRunning, 1, 0) != 0) return;
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                List<string> issues = new List<string>();
                try
                {
                    AppState state = stateStore.Load();
                    foreach (ManagedShare share in state.Shares.Where(item => item.Volume != null && !string.IsNullOrWhiteSpace(item.Volume.StableMountPath)))
                    {
                        DeviceRecoveryResult result = deviceRecovery.Reconcile(share);
                        if (result.Status != DeviceRecoveryStatus.Online) issues.Add(share.ShareName + "：" + result.Message);
                    }
                }
                catch (Exception exception)
                {
                    issues.Add("USB 共享恢复检查失败：" + exception.Message);
                }
                finally
                {
                    // The finally block always publishes the new issue list, releases the flag and
                    // asks monitoring for an early refresh, so the issues reach the UI even when
                    // reconciliation threw.
                    lock (deviceIssueSync) deviceIssues = issues;
                    Interlocked.Exchange(ref deviceRecoveryRunning, 0);
                    if (monitoring != null) monitoring.NotifyOperationCompleted();
                }
            });
        }

        /// <summary>
        /// Adds up read and write rates across all performance samples. For the demo's single
        /// sample that gives 131072 and 24576 bytes per second. It publishes the dashboard snapshot
        /// through the subscription and sends the form a fresh shell status stamped with the local
        /// time.
        /// </summary>
        private void PublishDashboard(RuntimeSnapshot snapshot, AppState state, ShareHealth health)
        {
            long read = snapshot.Performance.Sum(item => item.ReadBytesPerSecond);
            long write = snapshot.Performance.Sum(item => item.WriteBytesPerSecond);
            dashboardSubscription.Publish(new DashboardSnapshot
            {
                HealthyShares = health.Healthy,
                OfflineShares = health.Offline,
                SessionCount = snapshot.Sessions.Count,
                OpenFileCount = snapshot.OpenFiles.Count,
                PerformanceAvailable = snapshot.PerformanceAvailable,
                ReadBytesPerSecond = read,
                WriteBytesPerSecond = write,
            });
            MainShellViewModel status = new MainShellViewModel();
            status.Apply(new ShellStatus
            {
                HealthyShares = health.Healthy,
                OfflineShares = health.Offline,
                ErrorShares = health.Error,
                IsSnapshotStale = snapshot.IsStale,
                LastUpdatedText = DateTime.Now.ToString("HH:mm:ss"),
            });
            mainForm.ApplyShellStatus(status);
        }

        /// <summary>
        /// Refreshes the account list only when a new account was actually saved.
        /// </summary>
        private void ShowAccountDialog(AccountCenterControl page)
        {
            if (ShowAccountDialog()) RefreshAccounts(page);
        }

        /// <summary>
        /// Returns true only when the dialog closes with OK. Refused early in demo mode or while
        /// recovery is blocked. The submit handler checks the name against names in tool state,
        /// creates the Windows account, then records it in state. The handler's return value is
        /// handed back to the dialog.
        /// </summary>
        private bool ShowAccountDialog()
        {
            if (!production || !CanModify()) return false;
            using (AccountDialog dialog = new AccountDialog())
            {
                dialog.SubmitAccount += delegate(string user, string display, char[] password)
                {
                    // Names are compared against tool state, not against every account on the
                    // machine. A clash with an unmanaged local account is left to accounts.Create.
                    ValidationResult nameValidation = new AccountNameValidator().Validate(user, stateStore.Load().Accounts.Select(item => item.UserName));
                    if (!nameValidation.IsValid)
                    {
                        MessageBox.Show(mainForm, string.Join("\r\n", nameValidation.Errors.ToArray()), "账号名不可用");
                        return false;
                    }
                    // The password stays a char array from the dialog to the coordinator and is
                    // never turned into a string here.
                    OperationResult<ManagedAccount> result = accounts.Create(user, display, password);
                    if (!result.Succeeded)
                    {
                        WriteAudit("账号创建", result, new AuditField("userName", user));
                        MessageBox.Show(mainForm, result.Message, "账号创建失败");
                        return false;
                    }
                    AppState state = stateStore.Load();
                    state.Accounts.Add(result.Value);
                    // If state cannot be saved, the new Windows account is deleted again so it
                    // does not exist without a state record. The message and audit then say
                    // whether that deletion worked.
                    try { stateStore.Save(state); }
                    catch (Exception exception)
                    {
                        // An empty share list is passed because a just-created account has no
                        // share assignments.
                        OperationResult rollback = accounts.Delete(result.Value.Sid, new string[0]);
                        OperationResult combined = OperationResult.Failure(
                            "ACCOUNT_STATE_SAVE_FAILED",
                            "账号已创建，但工具状态保存失败。" + exception.Message);
                        if (!rollback.Succeeded)
                        {
                            combined = OperationResult.Failure(
                                "ACCOUNT_STATE_SAVE_FAILED",
                                "工具状态保存失败，且新账号删除失败；账号可能仍然存在。" + exception.Message);
                            combined.Details.Add("新账号删除失败，账号可能仍然存在：" + rollback.Message);
                        }
                        else combined = OperationResult.Failure(
                            "ACCOUNT_STATE_SAVE_FAILED",
                            "工具状态保存失败；新账号已删除。" + exception.Message);
                        WriteAudit("账号创建", combined, new AuditField("userName", user));
                        MessageBox.Show(mainForm, combined.Message, "账号创建失败");
                        return false;
                    }
                    // Success is audited only after both the Windows account and the state record
                    // exist.
                    WriteAudit("账号创建", result, new AuditField("userName", user));
                    return true;
                };
                return dialog.ShowDialog(mainForm) == DialogResult.OK;
            }
        }

        /// <summary>
        /// Refused in demo mode, while blocked, or with no selection. The reset runs synchronously
        /// on the UI thread inside the dialog's submit handler. The result box is owned by the
        /// dialog so it appears above it.
        /// </summary>
        private void ResetSelectedPassword()
        {
            if (!production || !CanModify()) return;
            AccountRow selected = accountPage.SelectedAccount;
            if (selected == null) { MessageBox.Show(mainForm, "请先选择一个账号。", "重设密码"); return; }
            using (PasswordResetDialog dialog = new PasswordResetDialog(selected.UserName))
            {
                dialog.SubmitPassword += delegate(char[] password)
                {
                    OperationResult result = accounts.ResetPassword(selected.Sid, password);
                    WriteAudit("账号密码重设", result, new AuditField("userName", selected.UserName));
                    MessageBox.Show(dialog, result.Succeeded ? "密码已更新。已有 SMB 连接可能继续使用旧会话，重新连接时使用新密码。" : result.Message, result.Succeeded ? "保存完成" : "保存失败");
                    return result.Succeeded;
                };
                dialog.ShowDialog(mainForm);
            }
        }

        /// <summary>
        /// The confirmation text depends on the direction of the change and lists the account's
        /// assigned shares. The change then runs in the background, and afterwards it is audited,
        /// reported and the list refreshed.
        /// </summary>
        private void ToggleSelectedAccount()
        {
            if (!production || !CanModify()) return;
            AccountRow selected = accountPage.SelectedAccount;
            if (selected == null) { MessageBox.Show(mainForm, "请先选择一个账号。", "账号状态"); return; }
            // The target state is the opposite of what the selected row currently shows.
            bool enable = !selected.Enabled;
            string impact = enable
                ? "启用后，该账号可按已有授权重新访问共享。"
                : "停用后，该账号将不能建立新的 SMB 连接。已有连接可能需要手动断开。";
            if (selected.AssignedShares.Count != 0) impact += "\r\n\r\n关联共享：\r\n" + string.Join("\r\n", selected.AssignedShares.ToArray());
            DialogResult answer = MessageBox.Show(
                mainForm,
                (enable ? "确认启用账号 " : "确认停用账号 ") + selected.UserName + "？\r\n\r\n" + impact,
                "确认账号状态",
                MessageBoxButtons.YesNo,
                enable ? MessageBoxIcon.Question : MessageBoxIcon.Warning);
            if (answer != DialogResult.Yes) return;
            RunOperationAsync(
                () => ChangeAccountState(selected.Sid, enable),
                result =>
                {
                    WriteAudit(enable ? "账号启用" : "账号停用", result, new AuditField("userName", selected.UserName));
                    MessageBox.Show(mainForm, result.Succeeded ? enable ? "账号已启用。" : "账号已停用。" : result.Message, result.Succeeded ? "操作完成" : "操作失败");
                    RefreshAccounts(accountPage);
                });
        }

        /// <summary>
        /// Changes Windows first, then tool state. If the state update fails, including when the
        /// SID is missing from state, Windows is switched back. For example, disabling succeeds in
        /// Windows but the save throws, so SetEnabled(sid, true) runs. A failed switch-back is
        /// added to the failure details.
        /// </summary>
        private OperationResult ChangeAccountState(string sid, bool enabled)
        {
            OperationResult result = accounts.SetEnabled(sid, enabled);
            if (!result.Succeeded) return result;
            try
            {
                AppState state = stateStore.Load();
                ManagedAccount account = state.Accounts.FirstOrDefault(item => item.Sid == sid);
                if (account == null) throw new InvalidOperationException("工具状态中找不到该账号。");
                account.Enabled = enabled;
                stateStore.Save(state);
                return OperationResult.Success();
            }
            catch (Exception exception)
            {
                OperationResult rollback = accounts.SetEnabled(sid, !enabled);
                OperationResult failure = OperationResult.Failure("ACCOUNT_STATE_SAVE_FAILED", "账号状态保存失败：" + exception.Message);
                if (!rollback.Succeeded) failure.Details.Add("账号状态回滚失败：" + rollback.Message);
                return failure;
            }
        }

        /// <summary>
        /// Deletion is refused while the row reports shares that still use the account, and it
        /// needs an explicit Yes. It runs synchronously on the UI thread. The audit records the
        /// Windows result before the state record is removed.
        /// </summary>
        private void DeleteSelectedAccount()
        {
            if (!production || !CanModify()) return;
            AccountRow selected = accountPage.SelectedAccount;
            if (selected == null) { MessageBox.Show(mainForm, "请先选择一个账号。", "删除账号"); return; }
            if (!selected.CanDelete)
            {
                MessageBox.Show(mainForm, "该账号仍被以下共享使用：\r\n" + string.Join("\r\n", selected.AssignedShares.ToArray()) + "\r\n\r\n请先撤销这些授权或共享。", "暂时不能删除", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (MessageBox.Show(mainForm, "将删除专用账号 " + selected.UserName + "。此操作不会删除共享目录中的文件。", "确认删除账号", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            OperationResult result = accounts.Delete(selected.Sid, selected.AssignedShares);
            WriteAudit("账号删除", result, new AuditField("userName", selected.UserName));
            if (result.Succeeded)
            {
                try
                {
                    // Runs only after Windows deleted the account. A save failure turns the
                    // reported result into a failure even though the Windows account is already
                    // gone.
                    AppState state = stateStore.Load();
                    state.Accounts.RemoveAll(item => item.Sid == selected.Sid);
                    stateStore.Save(state);
                }
                catch (Exception exception) { result = OperationResult.Failure("ACCOUNT_STATE_SAVE_FAILED", "账号已删除，但工具状态保存失败。" + exception.Message); }
                RefreshAccounts(accountPage);
                // Pages are redrawn because the share views read account data from the state that
                // just changed.
                ApplyRuntimeToPages(latestSnapshot);
            }
            MessageBox.Show(mainForm, result.Succeeded ? "账号已删除。" : result.Message, result.Succeeded ? "删除完成" : "删除失败");
        }

        /// <summary>
        /// Fills the wizard with managed accounts. Its new-account button reuses ShowAccountDialog
        /// and reloads the list. On create, checks run in order on the UI thread: path safety,
        /// confirmation for whole disks, share names, overlaps, command building. Each stage stops
        /// with a message before the next, and creation itself then runs in the background.
        /// </summary>
        private void ShowShareWizard()
        {
            using (ShareWizardForm wizard = new ShareWizardForm())
            {
                AppState state = stateStore.Load();
                wizard.LoadAccounts(state.Accounts.Select(account => new WizardAccountRow
                {
                    Sid = account.Sid,
                    UserName = account.UserName,
                    DisplayName = account.DisplayName,
                }));
                wizard.NewAccountRequested += delegate
                {
                    if (ShowAccountDialog())
                    {
                        AppState latest = stateStore.Load();
                        wizard.LoadAccounts(latest.Accounts.Select(account => new WizardAccountRow
                        {
                            Sid = account.Sid,
                            UserName = account.UserName,
                            DisplayName = account.DisplayName,
                        }));
                    }
                };
                wizard.CreateRequested += delegate
                {
                    if (!production)
                    {
                        MessageBox.Show(wizard, "演示模式已完成全部校验，但不会创建 Windows 账号、共享、ACL、挂载点或防火墙规则。", "演示完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }

                    // Targets are read once, so every check stage and the commands work on the
                    // same list.
                    IList<WizardShareTarget> targets = wizard.ShareTargets;
                    List<string> invalidTargets = new List<string>();
                    List<string> riskyTargets = new List<string>();
                    foreach (WizardShareTarget target in targets)
                    {
                        // Every target is validated before any message appears, so the user sees
                        // all problems at once.
                        ValidationResult validation = targetPaths.Validate(target.TargetPath);
                        if (!validation.IsValid) invalidTargets.Add(target.TargetPath + "：" + string.Join("；", validation.Errors.ToArray()));
                        if (validation.RequiresRiskConfirmation) riskyTargets.Add(target.TargetPath);
                    }
                    if (invalidTargets.Count != 0)
                    {
                        MessageBox.Show(wizard, string.Join("\r\n", invalidTargets.ToArray()), "目标不安全");
                        return;
                    }
                    // Paths flagged as needing risk confirmation are whole non-system disks.
                    // Creation continues only on Yes.
                    if (riskyTargets.Count != 0 && MessageBox.Show(
                            wizard,
                            "以下目标是整个非系统磁盘，共享会覆盖其根目录中的全部内容：\r\n\r\n" + string.Join("\r\n", riskyTargets.ToArray()) + "\r\n\r\n确认继续吗？",
                            "确认共享整个磁盘",
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Warning) != DialogResult.Yes) return;

                    AppState currentState = stateStore.Load();
                    // Each target's name is added after it is checked, so duplicates within one
                    // batch are caught. For example, with existing "A" and a batch of "B", "B",
                    // the second "B" fails.
                    List<string> takenNames = currentState.Shares.Select(item => item.ShareName).ToList();
                    foreach (WizardShareTarget target in targets)
                    {
                        ValidationResult nameValidation = new ShareNameValidator().Validate(target.ShareName, takenNames);
                        if (!nameValidation.IsValid) invalidTargets.Add(target.TargetPath + "：" + string.Join("；", nameValidation.Errors.ToArray()));
                        takenNames.Add(target.ShareName);
                    }
                    if (invalidTargets.Count != 0)
                    {
                        MessageBox.Show(wizard, string.Join("\r\n", invalidTargets.ToArray()), "共享名不可用");
                        return;
                    }

                    // Each target is compared against existing share paths and against earlier
                    // targets in the same batch. For example, "D:\Data" followed by "D:\Data\Sub"
                    // reports an overlap for the second.
                    List<string> existingTargets = currentState.Shares.Select(item => item.LastKnownAbsolutePath).ToList();
                    foreach (WizardShareTarget target in targets)
                    {
                        IList<string> conflicts = new ShareOverlapDetector().FindConflicts(target.TargetPath, existingTargets);
                        if (conflicts.Count != 0) invalidTargets.Add(target.TargetPath + " 与以下目标重叠：" + string.Join("、", conflicts.ToArray()));
                        existingTargets.Add(target.TargetPath);
                    }
                    if (invalidTargets.Count != 0)
                    {
                        MessageBox.Show(wizard, "批量目标与已有共享或彼此存在父子重叠，可能绕过逐共享权限：\r\n" + string.Join("\r\n", invalidTargets.ToArray()), "共享目录重叠", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    IList<ShareCreateCommand> commands;
                    try
                    {
                        // BuildCommands queries Windows and throws when a share name already
                        // exists or a gateway fails. That becomes a message, and nothing has been
                        // created yet.
                        commands = BuildCommands(wizard, targets);
                    }
                    catch (Exception exception)
                    {
                        MessageBox.Show(wizard, "创建前检查未完成：" + exception.Message + "\r\n\r\n请确认 Windows 防火墙服务和目标磁盘可用后重试。", "无法开始创建", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                    // The wizard is disabled so it cannot be changed or submitted again while the
                    // background loop runs.
                    wizard.Enabled = false;
                    wizard.UseWaitCursor = true;
                    ThreadPool.QueueUserWorkItem(delegate
                    {
                        List<string> createdNames = new List<string>();
                        OperationResult failure = null;
                        string failedName = string.Empty;
                        // Shares are created one after another, and the loop stops at the first
                        // failure. Shares created earlier stay in place, and each attempt is
                        // audited with its name and path.
                        foreach (ShareCreateCommand command in commands)
                        {
                            OperationResult current;
                            try { current = shares.Create(command); }
                            catch (Exception exception) { current = OperationResult.Failure("UNEXPECTED_SHARE_CREATE_FAILURE", exception.Message); }
                            WriteAudit("共享创建", current, new AuditField("shareName", command.ShareName), new AuditField("targetPath", command.TargetPath));
                            if (!current.Succeeded)
                            {
                                failure = current;
                                failedName = command.ShareName;
                                break;
                            }
                            createdNames.Add(command.ShareName);
                        }
                        // Back on the wizard's thread. The wizard closes when everything succeeded
                        // or when at least one share exists. It stays open only when nothing was
                        // created, so the input can be fixed. For example, if the second of three
                        // fails, the message lists the first and names the second.
                        TryBeginInvoke(wizard, delegate
                        {
                            wizard.Enabled = true;
                            wizard.UseWaitCursor = false;
                            bool closeWizard = failure == null;
                            string message = closeWizard
                                ? "已创建 " + createdNames.Count + " 个共享：\r\n" + string.Join("\r\n", createdNames.ToArray())
                                : "已成功创建 " + createdNames.Count + " 个共享。\r\n" + (createdNames.Count == 0 ? string.Empty : string.Join("\r\n", createdNames.ToArray()) + "\r\n\r\n") + "在“" + failedName + "”处停止：" + failure.Message;
                            MessageBox.Show(wizard, message, closeWizard ? "批量创建完成" : "批量创建未全部完成");
                            if (createdNames.Count != 0)
                            {
                                ApplyRuntimeToPages(latestSnapshot);
                                RefreshAccounts(accountPage);
                                if (monitoring != null) monitoring.NotifyOperationCompleted();
                            }
                            if (closeWizard || createdNames.Count != 0) wizard.Close();
                        });
                    });
                };
                wizard.ShowDialog(mainForm);
            }
        }

        /// <summary>
        /// Turns the wizard's targets into creation commands, using one volume list, one state load
        /// and one firewall lookup for the whole batch. It throws when a name already exists as a
        /// Windows share, which the wizard reports before anything is created.
        /// </summary>
        private IList<ShareCreateCommand> BuildCommands(ShareWizardForm wizard, IList<WizardShareTarget> targets)
        {
            IList<VolumeState> volumes = volumeGateway.List();
            AppState state = stateStore.Load();
            FirewallRuleSpec firewall = new FirewallRuleBuilder().Build("default");
            bool firewallExisted = firewallGateway.Find(firewall.Name) != null;
            HashSet<string> stableMountsInCurrentState = new HashSet<string>(
                state.Shares.Where(item => item.Volume != null).Select(item => item.Volume.VolumeGuid),
                StringComparer.OrdinalIgnoreCase);
            List<ShareCreateCommand> result = new List<ShareCreateCommand>();
            foreach (WizardShareTarget target in targets)
            {
                if (smbGateway.Find(target.ShareName) != null)
                    throw new InvalidOperationException("Windows 中已存在同名共享：“" + target.ShareName + "”。");
                string rootPath = Path.GetPathRoot(target.TargetPath);
                // When several volumes contain the target, the one with the longest mount path
                // wins. For example, with "E:\" and a volume mounted at "E:\Mounts\Usb", the
                // target "E:\Mounts\Usb\Docs" belongs to the second.
                VolumeState containingVolume = volumes
                    .Where(item => item.Identity != null && IsSameOrChildPath(target.TargetPath, item.CurrentMountPath ?? item.CurrentDriveLetter))
                    .OrderByDescending(item => (item.CurrentMountPath ?? item.CurrentDriveLetter ?? string.Empty).Length)
                    .FirstOrDefault();
                // A volume mounted only by drive letter gets a trailing backslash appended. With
                // no matching volume, the target's path root is used.
                string volumeMount = containingVolume == null ? rootPath : containingVolume.CurrentMountPath ?? containingVolume.CurrentDriveLetter + "\\";
                bool usbBacked = containingVolume != null && containingVolume.IsRemovable;
                // The target counts as the whole volume when it equals the mount path, ignoring a
                // trailing separator and case.
                bool wholeVolume = PathsEqual(target.TargetPath, volumeMount);
                // RelativePath is set only for USB targets below the volume root. For example,
                // mount "E:\" with target "E:\Docs" gives "Docs". An unknown volume is assumed to
                // support ACLs, and only NTFS and ReFS volumes do. The stable mount counts as
                // existing if state, or an earlier target in this batch, already uses the same
                // volume GUID.
                ShareCreateCommand command = new ShareCreateCommand
                {
                    ShareId = Guid.NewGuid(),
                    ShareName = target.ShareName,
                    Description = wizard.ShareDescription,
                    TargetPath = target.TargetPath,
                    WholeVolumeConfirmed = wholeVolume,
                    UsesStableMount = usbBacked,
                    Volume = containingVolume == null ? null : containingVolume.Identity,
                    RelativePath = usbBacked && !wholeVolume ? target.TargetPath.Substring(volumeMount.Length) : string.Empty,
                    SupportsFileSystemAcls = containingVolume == null || SupportsAcls(containingVolume.Identity == null ? null : containingVolume.Identity.FileSystem),
                    FirewallRule = firewall,
                    FirewallRulePreviouslyExisted = firewallExisted,
                    StableMountPreviouslyExisted = usbBacked && stableMountsInCurrentState.Contains(containingVolume.Identity.VolumeGuid),
                };
                // Only accounts given an access level other than None become assignments. Every
                // command in the batch gets the same assignments and description.
                foreach (WizardAccountRow account in wizard.Model.Accounts)
                {
                    if (wizard.Model.GetAccess(account.Sid) != AccessLevel.None)
                    {
                        command.Assignments.Add(new ShareAssignment { AccountSid = account.Sid, Access = wizard.Model.GetAccess(account.Sid) });
                    }
                }
                result.Add(command);
                // After the first command, later commands treat the firewall rule as already
                // present, because the first creation sets it up.
                firewallExisted = true;
                if (usbBacked) stableMountsInCurrentState.Add(containingVolume.Identity.VolumeGuid);
            }
            return result;
        }

        /// <summary>
        /// Compares full paths case-insensitively after trimming a trailing separator. A child must
        /// continue with a separator, so "D:\Data2" is not under "D:\Data". Paths that GetFullPath
        /// rejects count as not matching.
        /// </summary>
        private static bool IsSameOrChildPath(string candidate, string parent)
        {
            if (string.IsNullOrWhiteSpace(candidate) || string.IsNullOrWhiteSpace(parent)) return false;
            try
            {
                string full = Path.GetFullPath(candidate).TrimEnd(Path.DirectorySeparatorChar);
                string root = Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar);
                return full.Equals(root, StringComparison.OrdinalIgnoreCase) ||
                       full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void ShowConnectionGuide()
        {
            ManagedShare share = FindSelectedShare();
            if (share == null) { MessageBox.Show(mainForm, "请先选择一个共享。", "连接方法"); return; }
            AppState state = stateStore.Load();
            // This local string named accounts hides the coordinator field of the same name inside
            // this method.
            string accounts = string.Join(
                "\r\n",
                state.Accounts
                    .Where(account => share.Assignments.Any(item => item.AccountSid == account.Sid))
                    .Select(account => Environment.MachineName + "\\" + account.UserName)
                    .ToArray());
            // With no assigned accounts, a placeholder account label after the machine name is
            // shown instead.
            if (string.IsNullOrWhiteSpace(accounts)) accounts = Environment.MachineName + "\\共享账号";
            string guide = ShareDetailControl.BuildConnectionGuide(share.ShareName, Environment.MachineName, LocalIpv4(), accounts);
            using (ConnectionGuideDialog dialog = new ConnectionGuideDialog(guide)) dialog.ShowDialog(mainForm);
        }

        /// <summary>
        /// Refused in demo mode, while blocked, without a selection, or when there are no managed
        /// accounts. The dialog's assignments are copied into new objects before the dialog is
        /// disposed, then applied in the background through the permission coordinator.
        /// </summary>
        private void EditSelectedPermissions()
        {
            if (!production || !CanModify()) return;
            ManagedShare share = FindSelectedShare();
            if (share == null) { MessageBox.Show(mainForm, "请先选择一个共享。", "调整权限"); return; }
            AppState state = stateStore.Load();
            if (state.Accounts.Count == 0)
            {
                MessageBox.Show(mainForm, "当前没有可用的专用账号。", "调整权限");
                return;
            }
            IList<ShareAssignment> assignments;
            using (PermissionEditorDialog dialog = new PermissionEditorDialog(share.ShareName, state.Accounts, share.Assignments))
            {
                if (dialog.ShowDialog(mainForm) != DialogResult.OK) return;
                assignments = dialog.Assignments.Select(item => new ShareAssignment { AccountSid = item.AccountSid, Access = item.Access }).ToList();
            }
            RunOperationAsync(
                () => sharePermissions.Change(share.ShareId, assignments),
                result =>
                {
                    WriteAudit("共享权限修改", result, new AuditField("shareName", share.ShareName));
                    MessageBox.Show(mainForm, result.Succeeded ? "共享权限已更新。新连接会立即使用新的只读/读写权限；已有打开文件可能保持原会话状态。" : result.Message, result.Succeeded ? "权限已保存" : "权限更新失败");
                    if (result.Succeeded)
                    {
                        ApplyRuntimeToPages(latestSnapshot);
                        RefreshAccounts(accountPage);
                        if (monitoring != null) monitoring.NotifyOperationCompleted();
                    }
                });
        }

        /// <summary>
        /// Inspection can touch volumes and SMB, so it runs on a pool thread while the main form is
        /// disabled. Back on the UI thread, a result that cannot be repaired is only reported. A
        /// repairable one needs confirmation, then either recreates the SMB share or points it back
        /// at the recorded path.
        /// </summary>
        private void CheckAndRepairSelectedShare()
        {
            if (!production || !CanModify()) return;
            ManagedShare share = FindSelectedShare();
            if (share == null) { MessageBox.Show(mainForm, "请先选择一个共享。", "检查/修复"); return; }
            mainForm.Enabled = false;
            mainForm.UseWaitCursor = true;
            ThreadPool.QueueUserWorkItem(delegate
            {
                ShareRepairCheck check = InspectShare(share);
                TryBeginInvoke(mainForm, delegate
                {
                    mainForm.Enabled = true;
                    mainForm.UseWaitCursor = false;
                    if (!check.CanRepair)
                    {
                        MessageBox.Show(mainForm, check.Message, "共享检查", MessageBoxButtons.OK, check.Healthy ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                        return;
                    }
                    string action = check.Recreate ? "重新创建缺失的 Windows SMB 共享" : "把 SMB 共享路径恢复到工具记录的目录";
                    string question = action + "？\r\n\r\n共享：" + share.ShareName + "\r\n目标：" + check.ExpectedPath;
                    if (!string.IsNullOrWhiteSpace(check.ActualPath)) question += "\r\n当前指向：" + check.ActualPath;
                    question += "\r\n\r\n此操作不会删除目录中的文件。";
                    if (MessageBox.Show(mainForm, question, "确认修复", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                    // Recreation rebuilds the share from the state record. A path repair only
                    // retargets the existing SMB share.
                    RunOperationAsync(
                        () => check.Recreate
                            ? smbGateway.Create(BuildShareRestoreRequest(share))
                            : smbGateway.UpdatePath(share.ShareName, check.ExpectedPath),
                        result =>
                        {
                            WriteAudit("共享修复", result, new AuditField("shareName", share.ShareName), new AuditField("targetPath", check.ExpectedPath));
                            MessageBox.Show(mainForm, result.Succeeded ? "共享已修复并完成验证。" : result.Message, result.Succeeded ? "修复完成" : "修复失败");
                            if (result.Succeeded)
                            {
                                // After a successful repair, USB reconciliation runs and
                                // monitoring refreshes, so the offline and issue lists catch up.
                                ReconcileUsbSharesAsync();
                                if (monitoring != null) monitoring.NotifyOperationCompleted();
                            }
                        });
                });
            });
        }

        /// <summary>
        /// USB-backed shares are checked through device recovery first. Online is reported as fine,
        /// a confirmable path mismatch becomes a path repair, and a missing SMB record over a
        /// reachable folder becomes a recreation. Other shares are checked in order: folder exists,
        /// SMB record exists, SMB path matches. Any exception becomes a warning.
        /// </summary>
        private ShareRepairCheck InspectShare(ManagedShare share)
        {
            try
            {
                bool usbBacked = share.Volume != null && !string.IsNullOrWhiteSpace(share.Volume.StableMountPath);
                if (usbBacked)
                {
                    DeviceRecoveryResult recovery = deviceRecovery.Reconcile(share);
                    if (recovery.Status == DeviceRecoveryStatus.Online)
                        return ShareRepairCheck.Ok("共享在线，稳定挂载点和 SMB 路径均已验证。");
                    if (recovery.Status == DeviceRecoveryStatus.NeedsRepairConfirmation)
                        return ShareRepairCheck.PathRepair(recovery.Message, recovery.ExpectedPath, recovery.ActualPath);
                    SmbShareState missingSmb = smbGateway.Find(share.ShareName);
                    if (missingSmb == null && Directory.Exists(share.StableTargetPath))
                        return ShareRepairCheck.RecreateShare("受管 USB 已连接，但 Windows SMB 共享记录缺失。", share.StableTargetPath);
                    return ShareRepairCheck.Warning(recovery.Message);
                }
                // A missing folder gives a warning with no repair offer, since there is nothing to
                // point the share at.
                if (!Directory.Exists(share.StableTargetPath))
                    return ShareRepairCheck.Warning("共享目录当前不存在或无法访问：\r\n" + share.StableTargetPath);
                SmbShareState smb = smbGateway.Find(share.ShareName);
                if (smb == null) return ShareRepairCheck.RecreateShare("Windows SMB 共享记录缺失。", share.StableTargetPath);
                if (!PathsEqual(smb.TargetPath, share.StableTargetPath))
                    return ShareRepairCheck.PathRepair("SMB 共享路径已被外部修改。", share.StableTargetPath, smb.TargetPath);
                return ShareRepairCheck.Ok("共享在线，目录和 SMB 路径均已验证。");
            }
            catch (Exception exception)
            {
                return ShareRepairCheck.Warning("共享检查失败：" + exception.Message);
            }
        }

        /// <summary>
        /// Rebuilds a creation request from the state record. The description starts with the tool
        /// tag and the share ID in "D" format (hyphenated GUID), then adds " | " and the saved
        /// description if there is one. Assignments are copied into new objects.
        /// </summary>
        private static ShareCreateRequest BuildShareRestoreRequest(ManagedShare share)
        {
            ShareCreateRequest request = new ShareCreateRequest
            {
                ShareName = share.ShareName,
                TargetPath = share.StableTargetPath,
                Description = "LanShareAssistant:" + share.ShareId.ToString("D") + (string.IsNullOrWhiteSpace(share.Description) ? string.Empty : " | " + share.Description),
            };
            foreach (ShareAssignment assignment in share.Assignments)
                request.Assignments.Add(new ShareAssignment { AccountSid = assignment.AccountSid, Access = assignment.Access });
            return request;
        }

        /// <summary>
        /// Counts the session's open files in the latest snapshot for the impact text. The
        /// snapshot's tick count goes into the descriptor, and the disconnect runs only when the
        /// dialog returns OK and its confirmation matches this exact descriptor.
        /// </summary>
        private void DisconnectSession(SessionState session)
        {
            if (!production || session == null) return;
            int openFiles = latestSnapshot.OpenFiles.Count(file => SessionMatches(file, session));
            ImpactDescriptor impact = new ImpactDescriptor("disconnect", session.SessionId, openFiles, "客户端：" + (session.ClientName ?? session.ClientAddress) + "\r\n账号：" + session.UserName, latestSnapshot.CollectedAt.Ticks);
            using (ConfirmImpactDialog dialog = new ConfirmImpactDialog(impact))
            {
                if (dialog.ShowDialog(mainForm) != DialogResult.OK || dialog.Confirmation == null || !dialog.Confirmation.Matches(impact)) return;
            }
            RunOperationAsync(
                () => sessionGateway.Disconnect(session.SessionId, session.ClientName, session.UserName),
                result =>
                {
                    WriteAudit("SMB 连接断开", result, new AuditField("sessionId", session.SessionId), new AuditField("clientName", session.ClientName));
                    MessageBox.Show(mainForm, result.Succeeded ? "连接已断开。客户端可以重新登录。" : result.Message, result.Succeeded ? "操作完成" : "断开失败");
                    if (monitoring != null) monitoring.NotifyOperationCompleted();
                });
        }

        /// <summary>
        /// Like DisconnectSession, but the impact is always one file, and the file ID serves as
        /// both the target and the audit field.
        /// </summary>
        private void CloseOpenFile(OpenFileState file)
        {
            if (!production || file == null) return;
            ImpactDescriptor impact = new ImpactDescriptor("file-close", file.FileId.ToString(), 1, "文件：" + (file.ShareRelativePath ?? file.Path) + "\r\n账号：" + file.UserName, latestSnapshot.CollectedAt.Ticks);
            using (ConfirmImpactDialog dialog = new ConfirmImpactDialog(impact))
            {
                if (dialog.ShowDialog(mainForm) != DialogResult.OK || dialog.Confirmation == null || !dialog.Confirmation.Matches(impact)) return;
            }
            RunOperationAsync(
                () => openFileGateway.Close(file.FileId),
                result =>
                {
                    WriteAudit("远程文件关闭", result, new AuditField("fileId", file.FileId.ToString()), new AuditField("filePath", file.Path));
                    MessageBox.Show(mainForm, result.Succeeded ? "远程打开文件已关闭。" : result.Message, result.Succeeded ? "操作完成" : "关闭失败");
                    if (monitoring != null) monitoring.NotifyOperationCompleted();
                });
        }

        /// <summary>
        /// Disables the main form and shows a wait cursor, then runs the operation on a pool
        /// thread, turning any exception into a failure result. It re-enables the form and calls
        /// completed on the UI thread. If the form has no live handle, TryBeginInvoke returns false
        /// and completed never runs.
        /// </summary>
        private void RunOperationAsync(Func<OperationResult> operation, Action<OperationResult> completed)
        {
            mainForm.UseWaitCursor = true;
            mainForm.Enabled = false;
            ThreadPool.QueueUserWorkItem(delegate
            {
                OperationResult result;
                try { result = operation(); }
                catch (Exception exception) { result = OperationResult.Failure("UNEXPECTED_OPERATION_FAILURE", exception.Message); }
                TryBeginInvoke(mainForm, delegate
                {
                    mainForm.Enabled = true;
                    mainForm.UseWaitCursor = false;
                    completed(result);
                });
            });
        }

        /// <summary>
        /// Writes "OK" or the result's error code. A write failure is kept in auditIssue and shown
        /// with the next snapshot; a success clears it. The log page is refreshed only on its own
        /// thread, so calls from the share-creation loop skip it.
        /// </summary>
        private void WriteAudit(string eventName, OperationResult result, params AuditField[] fields)
        {
            if (auditLog == null || result == null) return;
            try
            {
                auditLog.WriteResult(eventName, result.Succeeded ? "OK" : result.ErrorCode, fields);
                lock (deviceIssueSync) auditIssue = null;
            }
            catch (Exception exception)
            {
                lock (deviceIssueSync) auditIssue = "审计日志写入失败：" + exception.Message;
            }
            if (logPage != null && !logPage.IsDisposed && !logPage.InvokeRequired)
                logPage.Apply(latestSnapshot);
        }

        /// <summary>
        /// Returns false without posting when the control or action is missing, the control is
        /// disposed or being disposed, or it has no handle. Exceptions from a control torn down
        /// between the check and BeginInvoke also give false.
        /// </summary>
        internal static bool TryBeginInvoke(Control control, Action action)
        {
            if (control == null || action == null || control.IsDisposed ||
                control.Disposing || !control.IsHandleCreated) return false;
            try { control.BeginInvoke(action); return true; }
            catch (ObjectDisposedException) { return false; }
            catch (InvalidOperationException) { return false; }
        }

        /// <summary>
        /// Assesses impact from the latest snapshot and adds session and file counts to the prompt
        /// when confirmation is required. The command carries the assessed fingerprint and whether
        /// other managed shares exist, in general and on the same volume.
        /// </summary>
        private void RemoveSelectedShare()
        {
            if (!production || !CanModify()) return;
            ManagedShare share = FindSelectedShare();
            if (share == null) { MessageBox.Show(mainForm, "请先选择一个共享。", "撤销共享"); return; }
            OperationResult<ShareRemovalImpact> impact = impactProbe.Assess(share.ShareName, share.StableTargetPath);
            if (!impact.Succeeded)
            {
                MessageBox.Show(mainForm, impact.Message, "无法评估操作影响");
                return;
            }
            string message = "将撤销共享 \\\\" + Environment.MachineName + "\\" + share.ShareName + "。\r\n磁盘中的文件不会被删除。";
            if (impact.Value.RequiresConfirmation)
            {
                message += "\r\n\r\n当前共有 " + impact.Value.SessionCount + " 个连接、" + impact.Value.OpenFileCount + " 个打开文件，继续可能中断访问。";
            }
            if (MessageBox.Show(mainForm, message, "确认撤销共享", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            AppState state = stateStore.Load();
            ShareRemovalCommand command = new ShareRemovalCommand
            {
                Share = share,
                ConfirmationFingerprint = impact.Value.Fingerprint,
                OtherManagedSharesExist = state.Shares.Any(item => item.ShareId != share.ShareId),
                OtherSharesOnVolume = state.Shares.Any(item => item.ShareId != share.ShareId && SameVolume(item.Volume, share.Volume)),
                FirewallRule = new FirewallRuleBuilder().Build("default"),
            };
            RunOperationAsync(
                () => shareRemoval.Remove(command),
                removed =>
                {
                    WriteAudit("共享撤销", removed, new AuditField("shareName", share.ShareName), new AuditField("targetPath", share.StableTargetPath));
                    MessageBox.Show(mainForm, removed.Succeeded ? "共享已撤销，磁盘文件保持不变。" : removed.Message, removed.Succeeded ? "撤销完成" : "撤销失败");
                    if (removed.Succeeded)
                    {
                        ApplyRuntimeToPages(latestSnapshot);
                        RefreshAccounts(accountPage);
                        if (monitoring != null) monitoring.NotifyOperationCompleted();
                    }
                });
        }

        /// <summary>
        /// Looks the selection up in a fresh state load. Guid.Empty, or no share page yet, means
        /// nothing is selected and gives null.
        /// </summary>
        private ManagedShare FindSelectedShare()
        {
            Guid id = sharePage == null ? Guid.Empty : sharePage.SelectedShareId;
            return id == Guid.Empty ? null : stateStore.Load().Shares.FirstOrDefault(item => item.ShareId == id);
        }

        /// <summary>
        /// Re-renders the pages from a fresh state load, skipping any page not created yet.
        /// </summary>
        private void ApplyRuntimeToPages(RuntimeSnapshot snapshot)
        {
            AppState state = stateStore.Load();
            if (operationsPage != null) operationsPage.ApplyRuntime(snapshot, state);
            if (cardsPage != null) cardsPage.ApplyRuntime(state, snapshot);
            if (sharePage != null) sharePage.Apply(state, snapshot);
            if (logPage != null) logPage.Apply(snapshot);
        }

        /// <summary>
        /// A missing identity on either side never matches, so shares without a volume are never
        /// counted as sharing one.
        /// </summary>
        private static bool SameVolume(VolumeIdentity left, VolumeIdentity right)
        {
            return left != null && right != null && string.Equals(left.VolumeGuid, right.VolumeGuid, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A session ID that parses as an unsigned number is matched against the file's numeric
        /// session ID, so "42" matches 42. Otherwise user name and client name must both match,
        /// ignoring case.
        /// </summary>
        private static bool SessionMatches(OpenFileState file, SessionState session)
        {
            ulong numeric;
            if (ulong.TryParse(session.SessionId, out numeric)) return file.SessionId == numeric;
            return string.Equals(file.UserName, session.UserName, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(file.ClientName, session.ClientName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the first non-loopback IPv4 address of this host. If there is none, or DNS
        /// lookup throws, a placeholder local-IP label is returned.
        /// </summary>
        private static string LocalIpv4()
        {
            try
            {
                IPAddress address = Dns.GetHostAddresses(Dns.GetHostName())
                    .FirstOrDefault(item => item.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !IPAddress.IsLoopback(item));
                return address == null ? "本机IP" : address.ToString();
            }
            catch (Exception) { return "本机IP"; }
        }

        /// <summary>
        /// Only NTFS and ReFS give true. A null name or any other file system gives false.
        /// </summary>
        private static bool SupportsAcls(string fileSystem)
        {
            return string.Equals(fileSystem, "NTFS", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(fileSystem, "ReFS", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds one row per managed account. AssignedShares lists every share that has an
        /// assignment for the account's SID, whatever its access level.
        /// </summary>
        private void RefreshAccounts(AccountCenterControl page)
        {
            AccountCenterViewModel model = new AccountCenterViewModel();
            AppState state = stateStore.Load();
            foreach (ManagedAccount account in state.Accounts)
            {
                AccountRow row = new AccountRow
                {
                    Sid = account.Sid,
                    UserName = account.UserName,
                    DisplayName = account.DisplayName,
                    Enabled = account.Enabled,
                    InteractiveLogonDenied = account.InteractiveLogonDenied,
                };
                foreach (ManagedShare share in state.Shares)
                {
                    if (share.Assignments.Any(item => item.AccountSid == account.Sid)) row.AssignedShares.Add(share.ShareName);
                }
                model.Accounts.Add(row);
            }
            page.Apply(model);
        }

        /// <summary>
        /// Lists capability items that are not available and adds a lock notice while recovery is
        /// blocked. Share creation is allowed only when capabilities permit it and nothing is
        /// blocked. In production it also reads the installed startup task by name.
        /// </summary>
        private void ApplyCapabilityStatus()
        {
            List<string> failures = capabilities.Items
                .Where(item => !item.Available)
                .Select(item => item.Name + "：" + item.Message)
                .ToList();
            string message = failures.Count == 0
                ? "系统能力检查通过：Windows SMB2/3 和防火墙可用。"
                : "系统能力提示：\r\n" + string.Join("\r\n", failures.ToArray());
            if (recoveryBlocked)
                message += "\r\n检测到未完成的历史事务，修改功能已锁定，请先导出诊断并人工复核。";
            settingsPage.SetCapabilities(message, capabilities.CanCreateShare && !recoveryBlocked);

            if (!production) return;
            try
            {
                StartupTaskSpec observed = startupGateway.Find(startupSpec.Name);
                // The task counts as this tool's own only when its description and arguments equal
                // the spec and it runs with highest privileges. A task with the same name that
                // fails this is reported as a conflict.
                bool owned = observed != null &&
                             observed.Description == startupSpec.Description &&
                             observed.Arguments == startupSpec.Arguments &&
                             observed.RunHighest;
                bool conflict = observed != null && !owned;
                settingsPage.SetStartupState(owned, conflict ? "存在同名但不属于本工具的启动任务，拒绝接管。" : owned ? "登录启动任务已验证。" : "当前未启用登录启动。", conflict);
            }
            catch (Exception exception)
            {
                settingsPage.SetStartupState(false, "无法读取登录启动任务：" + exception.Message, true);
            }
        }

        /// <summary>
        /// Shows at most one warning. The recovery lock takes precedence over missing create
        /// capabilities.
        /// </summary>
        private void ShowStartupWarnings()
        {
            if (recoveryBlocked)
            {
                MessageBox.Show(mainForm, "检测到上次操作留下的未完成事务。为避免覆盖未知 Windows 状态，账号、共享和启动任务修改已锁定。请先在设置页导出诊断包并人工复核 recovery.json。", "需要恢复检查", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else if (!capabilities.CanCreateShare)
            {
                MessageBox.Show(mainForm, CapabilityFailureText(), "当前不能创建共享", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Returns true when nothing is blocked; otherwise it tells the user modifications are
        /// locked.
        /// </summary>
        private bool CanModify()
        {
            if (!recoveryBlocked) return true;
            MessageBox.Show(mainForm, "存在未完成的历史事务，修改功能已锁定。请先导出诊断并人工复核。", "修改已锁定", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        /// <summary>
        /// Combines production mode, the recovery lock and the capability report, with a message
        /// for each refusal except demo mode.
        /// </summary>
        private bool CanCreateShare()
        {
            if (!production || !CanModify()) return false;
            if (capabilities.CanCreateShare) return true;
            MessageBox.Show(mainForm, CapabilityFailureText(), "当前不能创建共享", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        /// <summary>
        /// Lists only the unavailable items that share creation requires, one "name: message" line
        /// each.
        /// </summary>
        private string CapabilityFailureText()
        {
            string[] failures = capabilities.Items
                .Where(item => item.RequiredForCreate && !item.Available)
                .Select(item => item.Name + "：" + item.Message)
                .ToArray();
            return "以下必要条件未满足：\r\n\r\n" + string.Join("\r\n", failures);
        }

        /// <summary>
        /// Applies the checkbox's new value by ensuring or deleting the task in the background. On
        /// failure the page is set back to the previous state and flagged as an error.
        /// </summary>
        private void ChangeStartupSetting()
        {
            if (!production || !CanModify()) return;
            bool enable = settingsPage.StartupEnabled;
            RunOperationAsync(
                () => enable ? startupGateway.Ensure(startupSpec) : startupGateway.Delete(startupSpec.Name),
                result =>
                {
                    WriteAudit(enable ? "登录启动启用" : "登录启动停用", result, new AuditField("taskName", startupSpec.Name));
                    settingsPage.SetStartupState(result.Succeeded ? enable : !enable, result.Succeeded ? enable ? "登录启动任务已创建并验证。" : "登录启动任务已删除。" : result.Message, !result.Succeeded);
                });
        }

        /// <summary>
        /// Load, change, save. A failure is only reported, so the settings page keeps showing the
        /// new value although it was not stored.
        /// </summary>
        private void SavePreference(Action<AppSettings> update)
        {
            try
            {
                AppState state = stateStore.Load();
                update(state.Settings);
                stateStore.Save(state);
            }
            catch (Exception exception)
            {
                MessageBox.Show(mainForm, "设置暂时无法保存：" + exception.Message, "保存设置失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Suggests a file name with the local timestamp. The export runs in the background and
        /// receives the state, capabilities, recovery journal path, log folder, and the current
        /// user and machine names. Errors become a failure result that is audited with the
        /// destination path.
        /// </summary>
        private void ExportDiagnostics()
        {
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = "导出脱敏诊断包";
                dialog.Filter = "ZIP 诊断包 (*.zip)|*.zip";
                dialog.FileName = "局域网共享助手-诊断-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".zip";
                if (dialog.ShowDialog(mainForm) != DialogResult.OK) return;
                string destination = dialog.FileName;
                RunOperationAsync(
                    () =>
                    {
                        try
                        {
                            new DiagnosticExporter(
                                stateStore.Load(),
                                capabilities,
                                Path.Combine(stateRoot, "recovery.json"),
                                Path.Combine(stateRoot, "Logs"),
                                new[] { Environment.UserName, Environment.MachineName }).Export(destination);
                            return OperationResult.Success();
                        }
                        catch (Exception exception)
                        {
                            return OperationResult.Failure("DIAGNOSTIC_EXPORT_FAILED", exception.Message);
                        }
                    },
                    result =>
                    {
                        WriteAudit("诊断包导出", result, new AuditField("destinationPath", destination));
                        MessageBox.Show(mainForm, result.Succeeded ? "诊断包已保存：\r\n" + destination : result.Message, result.Succeeded ? "导出完成" : "导出失败");
                    });
            }
        }

        /// <summary>
        /// Windows shutdown and an already approved exit pass through. Otherwise close-to-tray is
        /// read from settings, defaulting to true if they cannot be read, and unless the tray exit
        /// forced it, the close is cancelled and the form hidden.
        /// </summary>
        private void HandleClosing(object sender, FormClosingEventArgs args)
        {
            if (exiting || args.CloseReason == CloseReason.WindowsShutDown) return;
            bool closeToTray = true;
            try { closeToTray = stateStore.Load().Settings.CloseToTray; }
            catch (Exception) { }
            if (!forceExitRequested && closeToTray)
            {
                args.Cancel = true;
                EnsureTray(mainForm);
                mainForm.ShowInTaskbar = false;
                mainForm.Hide();
                return;
            }
            // Reset before asking, so an exit the user cancels does not leave the next close
            // bypassing the tray.
            forceExitRequested = false;
            if (!ConfirmAndPrepareExit())
            {
                args.Cancel = true;
                return;
            }
            exiting = true;
        }

        /// <summary>
        /// Outside production, or without an exit coordinator, the program just exits. Otherwise a
        /// status summary feeds a dialog where the user may close shares and/or disable accounts.
        /// Suspension runs synchronously on the UI thread. Partial errors are reported, but the
        /// program still exits; an exception keeps it open.
        /// </summary>
        private bool ConfirmAndPrepareExit()
        {
            if (!production || exitRecovery == null) return true;
            ExitStatusSummary summary;
            try { summary = BuildExitStatusSummary(); }
            catch (Exception exception)
            {
                // If the summary cannot be built, the only choice offered is leaving Windows as it
                // is: Yes exits, No stays.
                return MessageBox.Show(mainForm, "无法读取完整共享状态：" + exception.Message + "\r\n\r\n是否仅退出管理界面并保持 Windows 当前状态？", "共享状态读取失败", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;
            }
            using (ExitStatusDialog dialog = new ExitStatusDialog(summary))
            {
                if (dialog.ShowDialog(mainForm) != DialogResult.OK) return false;
                if (!dialog.CloseShares && !dialog.DisableAccounts) return true;
                mainForm.UseWaitCursor = true;
                ExitRecoverySummary suspended;
                OperationResult result;
                try
                {
                    suspended = exitRecovery.Suspend(dialog.CloseShares, dialog.DisableAccounts);
                    result = suspended.Errors.Count == 0
                        ? OperationResult.Success()
                        : OperationResult.Failure("EXIT_SUSPEND_PARTIAL", string.Join("；", suspended.Errors.ToArray()));
                    WriteAudit("退出状态停用", result,
                        new AuditField("closeShares", dialog.CloseShares.ToString()),
                        new AuditField("disableAccounts", dialog.DisableAccounts.ToString()));
                }
                catch (Exception exception)
                {
                    MessageBox.Show(mainForm, "退出操作未能完成：" + exception.Message + "\r\n程序将保持打开，请检查后重试。", "未退出", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    mainForm.UseWaitCursor = false;
                    return false;
                }
                finally { mainForm.UseWaitCursor = false; }
                // Shows completed versus planned counts, for example shares 2/3 and accounts 1/1.
                // Unfinished steps stay in the recovery plan, per the message.
                if (suspended.Errors.Count != 0)
                    MessageBox.Show(mainForm, "已关闭共享 " + suspended.SharesCompleted + "/" + suspended.PlannedShares + "，已停用账号 " + suspended.AccountsCompleted + "/" + suspended.PlannedAccounts + "。\r\n\r\n以下操作未完成，将保留在恢复计划中：\r\n" + string.Join("\r\n", suspended.Errors.ToArray()), "部分操作未完成", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return true;
            }
        }

        /// <summary>
        /// Counts shares whose SMB record currently exists. Lookups that throw count as unknown
        /// instead of aborting. Accounts are counted when enabled and assigned at least one
        /// non-None access. Session and file counts come from the latest snapshot, with 0 for a
        /// null list.
        /// </summary>
        private ExitStatusSummary BuildExitStatusSummary()
        {
            AppState state = stateStore.Load();
            int active = 0;
            int unknown = 0;
            foreach (ManagedShare share in state.Shares)
            {
                try { if (smbGateway.Find(share.ShareName) != null) active++; }
                catch (Exception) { unknown++; }
            }
            HashSet<string> assigned = new HashSet<string>(
                state.Shares.SelectMany(item => item.Assignments).Where(item => item.Access != AccessLevel.None).Select(item => item.AccountSid),
                StringComparer.OrdinalIgnoreCase);
            return new ExitStatusSummary
            {
                ManagedShares = state.Shares.Count,
                ActiveShares = active,
                UnknownShareStatus = unknown,
                EnabledSharedAccounts = state.Accounts.Count(item => item.Enabled && assigned.Contains(item.Sid)),
                Sessions = latestSnapshot.Sessions == null ? 0 : latestSnapshot.Sessions.Count,
                OpenFiles = latestSnapshot.OpenFiles == null ? 0 : latestSnapshot.OpenFiles.Count,
            };
        }

        /// <summary>
        /// Runs after the form is shown, only in production and when not blocked, and does nothing
        /// if state cannot be read. A pending plan is offered for one-click restore. Its summary is
        /// captured by the closure; if Restore throws, summary stays null and only the failure
        /// message is shown.
        /// </summary>
        private void ShowPendingExitRecovery()
        {
            if (!production || exitRecovery == null || recoveryBlocked) return;
            AppState state;
            try { state = stateStore.Load(); }
            catch (Exception) { return; }
            if (!state.ExitRecovery.Pending) return;
            // Shows the plan's creation time in local time, or a fallback label when no time was
            // recorded.
            string time = state.ExitRecovery.CreatedAtUtc.HasValue ? state.ExitRecovery.CreatedAtUtc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : "上次退出";
            if (MessageBox.Show(mainForm, time + "，程序按你的选择临时关闭了共享或停用了账号。\r\n\r\n待恢复共享：" + state.ExitRecovery.ShareIds.Count + "\r\n待启用账号：" + state.ExitRecovery.AccountSids.Count + "\r\n\r\n是否现在一键恢复？", "发现退出恢复计划", MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes)
                return;
            ExitRecoverySummary summary = null;
            RunOperationAsync(
                () =>
                {
                    summary = exitRecovery.Restore();
                    return summary.Succeeded
                        ? OperationResult.Success()
                        : OperationResult.Failure("EXIT_RESTORE_PARTIAL", string.Join("\r\n", summary.Errors.ToArray()));
                },
                result =>
                {
                    WriteAudit("退出状态恢复", result);
                    RefreshAccounts(accountPage);
                    ApplyRuntimeToPages(latestSnapshot);
                    if (monitoring != null) monitoring.NotifyOperationCompleted();
                    MessageBox.Show(mainForm,
                        summary == null
                            ? result.Message
                            : "已恢复共享 " + summary.SharesCompleted + "/" + summary.PlannedShares + "，已启用账号 " + summary.AccountsCompleted + "/" + summary.PlannedAccounts + (summary.Errors.Count == 0 ? string.Empty : "。\r\n\r\n仍未完成：\r\n" + string.Join("\r\n", summary.Errors.ToArray())),
                        result.Succeeded ? "一键恢复完成" : "一键恢复未全部完成",
                        MessageBoxButtons.OK,
                        result.Succeeded ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                });
        }

        /// <summary>
        /// Creates the tray icon and its menu only once. "Open" and double-click bring the form
        /// back into the taskbar. "Exit" sets forceExitRequested and shows the form before closing
        /// it, so the exit confirmation opens over a visible window.
        /// </summary>
        private void EnsureTray(MainForm form)
        {
            if (trayIcon != null) return;
            ContextMenuStrip menu = new ContextMenuStrip();
            ToolStripItem openItem = menu.Items.Add("打开局域网共享助手", null, (sender, args) => { form.ShowInTaskbar = true; form.Show(); form.Activate(); });
            openItem.Image = CyberIcons.Create(CyberIconKind.Overview, 16, UiTheme.Primary);
            ToolStripItem exitItem = menu.Items.Add("完全退出", null, delegate
            {
                forceExitRequested = true;
                form.ShowInTaskbar = true;
                form.Show();
                form.Activate();
                form.Close();
            });
            exitItem.Image = CyberIcons.Create(CyberIconKind.Exit, 16, UiTheme.Error);
            UiTheme.StyleMenu(menu);
            trayIcon = new NotifyIcon
            {
                Text = "局域网共享助手",
                Icon = AppIconProvider.GetCopy(),
                Visible = true,
                ContextMenuStrip = menu,
            };
            trayIcon.DoubleClick += delegate { form.ShowInTaskbar = true; form.Show(); form.Activate(); };
        }

        /// <summary>
        /// Hides the form without closing it, so monitoring and the tray keep running.
        /// </summary>
        public void HideMainWindow()
        {
            if (mainForm != null) mainForm.Hide();
        }

        /// <summary>
        /// Disposes the current monitor but leaves the field set. RestartMonitoring clears it
        /// afterwards.
        /// </summary>
        public void DisposeMonitoring()
        {
            if (monitoring != null) monitoring.Dispose();
        }

        /// <summary>
        /// Stops the timer, the device watcher and monitoring before removing the tray icon, so no
        /// background callback fires into a torn-down UI. The icon is hidden before disposal, and
        /// its menu and icon image are disposed separately. In test and demo mode the temporary
        /// state directory is deleted recursively.
        /// </summary>
        public void Dispose()
        {
            if (updateTimer != null) { updateTimer.Dispose(); updateTimer = null; }
            if (deviceWatcher != null) { deviceWatcher.Dispose(); deviceWatcher = null; }
            DisposeMonitoring();
            if (trayIcon != null)
            {
                System.Drawing.Icon icon = trayIcon.Icon;
                ContextMenuStrip menu = trayIcon.ContextMenuStrip;
                trayIcon.Visible = false;
                trayIcon.Dispose();
                if (menu != null) menu.Dispose();
                if (icon != null) icon.Dispose();
            }
            if (!production && Directory.Exists(stateRoot))
                Directory.Delete(stateRoot, true);
        }

        /// <summary>
        /// Clock given to the monitoring coordinator; it reports the current UTC time.
        /// </summary>
        private sealed class SystemClock : IClock
        {
            public DateTime UtcNow
            {
                get { return DateTime.UtcNow; }
            }
        }

        /// <summary>
        /// Stores the dashboard mode in settings as the text "Cards" or "Operations". Missing,
        /// unknown or unreadable values start in Operations. Save failures are ignored, so the mode
        /// still changes for this session.
        /// </summary>
        private sealed class StateDashboardSettings : IDashboardSettings
        {
            private readonly IStateStore store;
            private DashboardMode lastMode;

            public StateDashboardSettings(IStateStore store)
            {
                this.store = store;
                lastMode = DashboardMode.Operations;
                try
                {
                    if (store.Load().Settings.DashboardMode == "Cards") lastMode = DashboardMode.Cards;
                }
                catch (Exception) { }
            }

            public DashboardMode LastMode
            {
                get { return lastMode; }
                set
                {
                    lastMode = value;
                    try
                    {
                        AppState state = store.Load();
                        state.Settings.DashboardMode = value == DashboardMode.Cards ? "Cards" : "Operations";
                        store.Save(state);
                    }
                    catch (Exception) { }
                }
            }
        }

        /// <summary>
        /// Holds one handler. Subscribe replaces any earlier handler, and Publish does nothing
        /// until one is set.
        /// </summary>
        private sealed class DashboardSubscription : IMonitoringSubscription
        {
            private Action<DashboardSnapshot> handler;

            public void Subscribe(Action<DashboardSnapshot> value) { handler = value; }

            public void Publish(DashboardSnapshot value)
            {
                if (handler != null) handler(value);
            }
        }

        /// <summary>
        /// Per-tick share counts from CollectShareHealth. ErrorMessage is set only when the check
        /// itself threw.
        /// </summary>
        private sealed class ShareHealth
        {
            public int Healthy { get; set; }
            public int Offline { get; set; }
            public int Error { get; set; }
            public string ErrorMessage { get; set; }
        }

        /// <summary>
        /// Result of InspectShare, made only through four factories. Ok is healthy with nothing to
        /// repair. Warning is unhealthy with no repair. PathRepair offers retargeting with expected
        /// and actual paths. RecreateShare offers recreation with only the expected path.
        /// </summary>
        private sealed class ShareRepairCheck
        {
            public bool Healthy { get; private set; }
            public bool CanRepair { get; private set; }
            public bool Recreate { get; private set; }
            public string Message { get; private set; }
            public string ExpectedPath { get; private set; }
            public string ActualPath { get; private set; }

            private ShareRepairCheck(bool healthy, bool canRepair, bool recreate, string message, string expectedPath, string actualPath)
            {
                Healthy = healthy;
                CanRepair = canRepair;
                Recreate = recreate;
                Message = message;
                ExpectedPath = expectedPath;
                ActualPath = actualPath;
            }

            public static ShareRepairCheck Ok(string message)
            {
                return new ShareRepairCheck(true, false, false, message, null, null);
            }

            public static ShareRepairCheck Warning(string message)
            {
                return new ShareRepairCheck(false, false, false, message, null, null);
            }

            public static ShareRepairCheck PathRepair(string message, string expectedPath, string actualPath)
            {
                return new ShareRepairCheck(false, true, false, message, expectedPath, actualPath);
            }

            public static ShareRepairCheck RecreateShare(string message, string expectedPath)
            {
                return new ShareRepairCheck(false, true, true, message, expectedPath, null);
            }
        }

        /// <summary>
        /// Assesses a removal from the last applied snapshot. It counts open files at or below the
        /// target path and the sessions that own them; sessions with no such files are not counted.
        /// For share "Docs" with files 7 and 12 in session 42, the fingerprint is "Docs:1:2:12|7",
        /// because the IDs are sorted as strings.
        /// </summary>
        private sealed class SnapshotShareImpactProbe : IShareImpactProbe
        {
            public RuntimeSnapshot Current { get; set; }

            public OperationResult<ShareRemovalImpact> Assess(string shareName, string targetPath)
            {
                // Before the first snapshot arrives, a fresh empty snapshot is used.
                RuntimeSnapshot snapshot = Current ?? new RuntimeSnapshot();
                List<OpenFileState> matchingFiles = snapshot.OpenFiles
                    .Where(file => IsUnder(file.Path, targetPath))
                    .ToList();
                List<SessionState> matchingSessions = snapshot.Sessions
                    .Where(session => matchingFiles.Any(file => SessionMatches(file, session)))
                    .ToList();
                string openFilesKey = string.Join("|", matchingFiles
                    .Select(file => file.FileId.ToString())
                    .OrderBy(value => value)
                    .ToArray());
                return OperationResult<ShareRemovalImpact>.Success(new ShareRemovalImpact
                {
                    SessionCount = matchingSessions.Count,
                    OpenFileCount = matchingFiles.Count,
                    Fingerprint = shareName + ":" + matchingSessions.Count + ":" + matchingFiles.Count + ":" + openFilesKey,
                });
            }

            /// <summary>
            /// Same rule as the outer SessionMatches: a numeric session ID compared to the file's,
            /// otherwise user and client names compared ignoring case.
            /// </summary>
            private static bool SessionMatches(OpenFileState file, SessionState session)
            {
                ulong numeric;
                if (ulong.TryParse(session.SessionId, out numeric)) return file.SessionId == numeric;
                return string.Equals(file.UserName, session.UserName, StringComparison.OrdinalIgnoreCase) &&
                       string.Equals(file.ClientName, session.ClientName, StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Same rule as the outer IsSameOrChildPath: a match or a separator-bounded prefix,
            /// ignoring case, and false for empty or unparsable paths.
            /// </summary>
            private static bool IsUnder(string path, string root)
            {
                if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(root)) return false;
                try
                {
                    string full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
                    string normalizedRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
                    return full.Equals(normalizedRoot, StringComparison.OrdinalIgnoreCase) ||
                           full.StartsWith(normalizedRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
                }
                catch (Exception) { return false; }
            }
        }
    }
}
