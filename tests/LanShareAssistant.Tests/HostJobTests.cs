using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using LanShareAssistant.Application.Accounts;
using LanShareAssistant.Application.Devices;
using LanShareAssistant.Application.Shares;
using LanShareAssistant.Application.Transactions;
using LanShareAssistant.Contracts;
using LanShareAssistant.Domain;
using LanShareAssistant.Infrastructure.Network;
using LanShareAssistant.Infrastructure.Runtime;
using LanShareAssistant.StandIn;
using LanShareAssistant.UI.Accounts;
using LanShareAssistant.UI.Shares;
using LanShareAssistant.UI.Shell;
using LanShareAssistant.UI.Wizard;
using Xunit;

namespace LanShareAssistant.Tests
{
    /// <summary>The jobs that change Windows, through the composition's own coordinators, on the stand-in host.</summary>
    public sealed class HostJobTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance, and xUnit builds a new instance for each test, so every test
        /// works in a folder no other test has used.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "lsa-host-" + Guid.NewGuid());
        private readonly StandInHost host;
        /// <summary>
        /// Not readonly because Restart swaps in a new composition built on the same folder.
        /// </summary>
        private ApplicationComposition composition;
        private MainForm form;

        public HostJobTests()
        {
            host = new StandInHost(folder);
            composition = StandInLauncher.Compose(folder, StandInLauncher.DefaultManifestUrl);
        }

        /// <summary>
        /// The form goes first; its Disposed handler, set in Open, also stops the dialog-answering
        /// timer.
        /// </summary>
        public void Dispose()
        {
            if (form != null) form.Dispose();
            composition.Dispose();
        }

        /// <summary>The production start's window on the stand-in, with its monitoring and USB watch running; every dialog it opens is answered with Yes/OK.</summary>
        private void Open()
        {
            form = composition.CreateMainForm();
            form.Show();
            // A Windows Forms timer ticks only while messages are pumped, so it answers dialogs
            // during ShownWhen's DoEvents and inside the modal loop that a button click opens;
            // without it a click that shows a confirmation would block the test.
            System.Windows.Forms.Timer answer = new System.Windows.Forms.Timer { Interval = 100 };
            answer.Tick += delegate
            {
                // Setting DialogResult on a modal form closes it with that result; ToList copies
                // OpenForms first so the loop does not walk the collection while forms close.
                foreach (Form dialog in System.Windows.Forms.Application.OpenForms.Cast<Form>().Where(item => item.Modal).ToList()) dialog.DialogResult = DialogResult.Yes;
            };
            form.Disposed += delegate { answer.Dispose(); };
            answer.Start();
        }

        /// <summary>Runs the window until the snapshot it shows meets the condition.</summary>
        private RuntimeSnapshot ShownWhen(Func<RuntimeSnapshot, bool> condition)
        {
            // The condition is tested before any pumping, so an already-met state returns at once;
            // otherwise each round pumps messages and sleeps 20 ms, and the test fails once 20
            // seconds have passed.
            DateTime deadline = DateTime.UtcNow.AddSeconds(20);
            RuntimeSnapshot shown;
            while (!condition(shown = Part<RuntimeSnapshot>("latestSnapshot")))
            {
                Assert.True(DateTime.UtcNow < deadline, "the window did not show the expected state in time");
                System.Windows.Forms.Application.DoEvents();
                Thread.Sleep(20);
            }
            return shown;
        }

        private T Part<T>(string field)
        {
            // Reads a private instance field by its exact name; if the field is renamed GetField
            // returns null and the call throws, and T must match the field's type, as Part<bool>
            // unboxes.
            return (T)typeof(ApplicationComposition).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(composition);
        }

        private void Restart()
        {
            // The old composition is disposed before the new one is built; only what is kept in
            // the folder (app state, recovery journal, host.json) carries over, and start-time
            // reads such as the capabilities are taken again.
            composition.Dispose();
            composition = StandInLauncher.Compose(folder, StandInLauncher.DefaultManifestUrl);
        }

        private AppState State()
        {
            // Loads a fresh AppState on every call, so a change to the returned object counts only
            // once it is saved, as CreateAccount does.
            return Part<IStateStore>("stateStore").Load();
        }

        private string Folder(string name)
        {
            // Nested names such as Path.Combine("team", "sub") create their parents too, and
            // asking again for an existing name returns the same path, which lets tests compare
            // Folder("elsewhere") with a path they set earlier.
            string path = Path.Combine(folder, "data", name);
            Directory.CreateDirectory(path);
            return path;
        }

        private ManagedAccount CreateAccount(string userName)
        {
            OperationResult<ManagedAccount> created = Part<AccountCoordinator>("accounts").Create(userName, "协作者", "Secret-1".ToCharArray());
            Assert.True(created.Succeeded, created.Message);
            // The test records the created account in the application state itself and saves it,
            // so later steps reading accounts from the state store see it.
            AppState state = State();
            state.Accounts.Add(created.Value);
            Part<IStateStore>("stateStore").Save(state);
            return created.Value;
        }

        private OperationResult CreateShare(string name, string target, params ShareAssignment[] assignments)
        {
            // FirewallRulePreviouslyExisted is read from the host before the call: in the
            // two-share test the first CreateShare sees no rule and passes false, the second sees
            // the rule the first one made and passes true.
            ShareCreateCommand command = new ShareCreateCommand
            {
                ShareId = Guid.NewGuid(),
                ShareName = name,
                TargetPath = target,
                SupportsFileSystemAcls = true,
                FirewallRule = new FirewallRuleBuilder().Build("default"),
                FirewallRulePreviouslyExisted = host.Read().FirewallRules.Count != 0,
            };
            foreach (ShareAssignment assignment in assignments) command.Assignments.Add(assignment);
            return Part<ShareCoordinator>("shares").Create(command);
        }

        private static ShareAssignment Grant(ManagedAccount account, AccessLevel access)
        {
            return new ShareAssignment { AccountSid = account.Sid, Access = access };
        }

        [Fact]
        public void AccountIsCreatedDeniedLogonResetToggledAndDeletedOnlyWhenUnused()
        {
            ManagedAccount account = CreateAccount("share_team");
            // Creating an account also denies it logon, seen both on the returned account and as
            // its SID in the host's LogonDenials.
            Assert.True(account.InteractiveLogonDenied);
            Assert.Contains(account.Sid, host.Read().LogonDenials);
            string hash = host.Read().Accounts.Single().PasswordHash;
            AccountCoordinator accounts = Part<AccountCoordinator>("accounts");
            Assert.True(accounts.ResetPassword(account.Sid, "Secret-2".ToCharArray()).Succeeded);
            Assert.NotEqual(hash, host.Read().Accounts.Single().PasswordHash);
            Assert.True(accounts.SetEnabled(account.Sid, false).Succeeded);
            Assert.False(host.Read().Accounts.Single().Enabled);
            // A non-empty list of share names is refused with ACCOUNT_IN_USE and keeps the
            // account; with an empty list Delete removes the account and its logon denial
            // together.
            Assert.Equal("ACCOUNT_IN_USE", accounts.Delete(account.Sid, new[] { "资料" }).ErrorCode);
            Assert.Single(host.Read().Accounts);
            Assert.True(accounts.Delete(account.Sid, new string[0]).Succeeded);
            Assert.Empty(host.Read().Accounts);
            Assert.Empty(host.Read().LogonDenials);
        }

        [Fact]
        public void SharesAreCreatedWithGrantsAndTheFirewallRuleAndOverlapsAreRefused()
        {
            ManagedAccount reader = CreateAccount("share_reader");
            ManagedAccount writer = CreateAccount("share_writer");
            string team = Folder("team");
            Assert.True(CreateShare("团队", team, Grant(reader, AccessLevel.ReadOnly), Grant(writer, AccessLevel.ReadWrite)).Succeeded);
            Assert.True(CreateShare("归档", Folder("archive"), Grant(reader, AccessLevel.ReadOnly)).Succeeded);

            HostState windows = host.Read();
            Assert.Equal(new[] { "团队", "归档" }, windows.Shares.Select(share => share.Name));
            Assert.Equal(AccessLevel.ReadWrite, windows.Acls.Single(acl => acl.Path == team).Grants.Single(grant => grant.AccountSid == writer.Sid).Access);
            // Two shares leave a single rule on the host, so the firewall rule is shared rather
            // than made per share.
            FirewallRuleSpec rule = windows.FirewallRules.Single();
            Assert.Equal("LocalSubnet", rule.RemoteAddresses);
            Assert.Equal(2, State().Shares.Count);
            // A completed create leaves no open transaction in the recovery journal at
            // recovery.json in the state folder.
            Assert.False(new RecoveryJournal(Path.Combine(folder, "recovery.json")).HasIncompleteTransactions());

            // The new folder lies inside the shared team folder, so the create is refused with
            // SHARE_PATH_OVERLAP and the host keeps its two shares.
            OperationResult overlap = CreateShare("子目录", Folder(Path.Combine("team", "sub")), Grant(reader, AccessLevel.ReadOnly));
            Assert.Equal("SHARE_PATH_OVERLAP", overlap.ErrorCode);
            Assert.Equal(2, host.Read().Shares.Count);
        }

        [Fact]
        public void FirewallRefusalRollsBackTheShareAndTheGrants()
        {
            ManagedAccount reader = CreateAccount("share_reader");
            FirewallRuleSpec foreign = new FirewallRuleBuilder().Build("default");
            foreign.Description = "someone else";
            // The function's result is not used here, hence the dummy 0; the planted rule is built
            // like the tool's but carries a foreign Description.
            host.Change(state => { state.FirewallRules.Add(foreign); return 0; });
            string team = Folder("team");
            // With that rule in place the share create fails at the firewall, and the asserts that
            // follow check that the share, the folder grants, the application-state record and the
            // journal entry were all undone.
            OperationResult result = CreateShare("团队", team, Grant(reader, AccessLevel.ReadOnly));
            Assert.False(result.Succeeded);
            Assert.Empty(host.Read().Shares);
            Assert.True(host.Read().Acls.All(acl => acl.Grants.Count == 0));
            Assert.Empty(State().Shares);
            Assert.False(new RecoveryJournal(Path.Combine(folder, "recovery.json")).HasIncompleteTransactions());
        }

        [Fact]
        public void PermissionsChangeWithTheShareAndDriftIsRefused()
        {
            ManagedAccount reader = CreateAccount("share_reader");
            string team = Folder("team");
            Assert.True(CreateShare("团队", team, Grant(reader, AccessLevel.ReadOnly)).Succeeded);
            Guid shareId = State().Shares.Single().ShareId;
            SharePermissionCoordinator permissions = Part<SharePermissionCoordinator>("sharePermissions");
            // One change updates the share's access list and the target folder's ACL together.
            Assert.True(permissions.Change(shareId, new[] { Grant(reader, AccessLevel.ReadWrite) }).Succeeded);
            Assert.Equal(AccessLevel.ReadWrite, host.Read().Shares.Single().Access.Single().Access);
            Assert.Equal(AccessLevel.ReadWrite, host.Read().Acls.Single(acl => acl.Path == team).Grants.Single().Access);

            // Clearing the folder's grants outside the tool makes its ACL differ from what the
            // tool recorded.
            host.Change(state => { state.Acls.Single(acl => acl.Path == team).Grants.Clear(); return 0; });
            OperationResult drifted = permissions.Change(shareId, new[] { Grant(reader, AccessLevel.ReadOnly) });
            // The drifted change is refused, and neither the application state nor the share's own
            // access list moves from ReadWrite.
            Assert.Equal("ACL_DRIFT", drifted.ErrorCode);
            Assert.Equal(AccessLevel.ReadWrite, State().Shares.Single().Assignments.Single().Access);
            Assert.Equal(AccessLevel.ReadWrite, host.Read().Shares.Single().Access.Single().Access);
        }

        [Fact]
        public void RemovingTheLastShareRemovesShareGrantsAndFirewallRuleButKeepsFiles()
        {
            ManagedAccount reader = CreateAccount("share_reader");
            string team = Folder("team");
            File.WriteAllText(Path.Combine(team, "合同.txt"), "keep");
            Assert.True(CreateShare("团队", team, Grant(reader, AccessLevel.ReadOnly)).Succeeded);
            ManagedShare share = State().Shares.Single();
            // Passing the firewall rule lets removal of the last share take the rule away too, as
            // the FirewallRules assert checks.
            OperationResult removed = Part<ShareRemovalCoordinator>("shareRemoval").Remove(new ShareRemovalCommand
            {
                Share = share,
                FirewallRule = new FirewallRuleBuilder().Build("default"),
            });
            Assert.True(removed.Succeeded, removed.Message);
            Assert.Empty(host.Read().Shares);
            Assert.Empty(host.Read().FirewallRules);
            Assert.True(host.Read().Acls.All(acl => acl.Grants.Count == 0));
            Assert.Empty(State().Shares);
            Assert.True(File.Exists(Path.Combine(team, "合同.txt")));
        }

        [Fact]
        public void ClosingAFileAndDisconnectingTheListedSessionChangeTheServer()
        {
            host.Change(state =>
            {
                // The stored session id "5" and the files' numeric SessionId 5 tie both files to
                // this session, which matters when the disconnect below also drops open files.
                state.Sessions.Add(new SessionState { SessionId = "5", ClientName = "LAPTOP", UserName = "share_reader", Dialect = "3.1.1" });
                state.OpenFiles.Add(new OpenFileState { FileId = 7, SessionId = 5, Path = "/data/a.txt", UserName = "share_reader", ClientName = "LAPTOP" });
                state.OpenFiles.Add(new OpenFileState { FileId = 8, SessionId = 5, Path = "/data/b.txt", UserName = "share_reader", ClientName = "LAPTOP" });
                return 0;
            });
            Open();
            UiTests.ButtonByText(form, "共享资源").PerformClick();
            // The shares page is shown first and the wait is for both open files; the time of that
            // snapshot is kept for the next wait.
            DateTime selectedAt = ShownWhen(snapshot => snapshot.OpenFiles.Count == 2).CollectedAt;
            UiTests.ButtonByText(form, "在线连接").PerformClick();
            ConnectionListControl list = UiTests.Descendants(form).OfType<ConnectionListControl>().Single();
            list.Items[0].Selected = true;
            // Waiting for a snapshot collected after the earlier one means the selected session is
            // read after at least one more collection.
            ShownWhen(snapshot => snapshot.CollectedAt > selectedAt);
            SessionState listed = list.SelectedSession;
            // Closing file 7 leaves only file 8, still tied to session 5.
            Assert.True(Part<IOpenFileGateway>("openFileGateway").Close(7).Succeeded);
            Assert.Equal(8UL, host.Read().OpenFiles.Single().FileId);
            ISessionGateway sessions = Part<ISessionGateway>("sessionGateway");
            Assert.False(sessions.Disconnect(listed.SessionId, "OTHER-PC", listed.UserName).Succeeded);
            // Either form of the listed id matches the stored session; its remaining file 8 goes
            // too, since SessionId 5 prints as the stored id "5".
            Assert.True(sessions.Disconnect(listed.SessionId, listed.ClientName, listed.UserName).Succeeded);
            Assert.Empty(host.Read().Sessions);
            Assert.Empty(host.Read().OpenFiles);
        }

        [Fact]
        public void ADamagedHostShowsTheLastDataAsStaleWithTheCollectorsReasonUntilItIsRepaired()
        {
            host.Change(state => { state.Sessions.Add(new SessionState { SessionId = "5", ClientName = "LAPTOP", UserName = "share_reader" }); return 0; });
            Open();
            ShownWhen(snapshot => snapshot.Sessions.Count == 1 && !snapshot.IsStale);
            string healthy = File.ReadAllText(host.FilePath);
            // Invalid JSON in host.json makes the following collections fail, while the healthy
            // text saved above is kept for the repair.
            File.WriteAllText(host.FilePath, "{ damaged");
            RuntimeSnapshot stale = ShownWhen(snapshot => snapshot.IsStale);
            Assert.Equal("LAPTOP", stale.Sessions.Single().ClientName);
            // The last good sessions stay shown, and the issue carries the prefix
            // StandInOpenFileGateway passes to Collect for its failures.
            Assert.Contains(stale.AccessIssues, issue => issue.StartsWith("SMB 打开文件数据无效：", StringComparison.Ordinal));
            File.WriteAllText(host.FilePath, healthy);
            ShownWhen(snapshot => !snapshot.IsStale && snapshot.AccessIssues.Count == 0);
        }

        [Fact]
        public void TheAccountPageFollowsTheRemovalOfAShareSoItsAccountCanBeDeleted()
        {
            ManagedAccount reader = CreateAccount("share_reader");
            Assert.True(CreateShare("团队", Folder("team"), Grant(reader, AccessLevel.ReadOnly)).Succeeded);
            Open();
            // The lambda reads the account page's first row afresh on each call, so it sees the
            // row after a page refresh rather than an old copy.
            Func<AccountRow> row = () => (AccountRow)UiTests.Descendants(Part<AccountCenterControl>("accountPage")).OfType<ListView>().Single().Items[0].Tag;
            Assert.Equal(new[] { "团队" }, row().AssignedShares);
            UiTests.ButtonByText(form, "共享资源").PerformClick();
            UiTests.ButtonByText(form, "撤销共享").PerformClick();
            // The condition also checks the host, so the wait ends only once the share is really
            // gone and the account row allows deletion.
            ShownWhen(snapshot => host.Read().Shares.Count == 0 && row().CanDelete);
            UiTests.ButtonByText(form, "专用账号").PerformClick();
            // Of the form's list views, the account list is picked as the one holding a single
            // AccountRow.
            UiTests.Descendants(form).OfType<ListView>().Single(list => list.Items.Count == 1 && list.Items[0].Tag is AccountRow).Items[0].Selected = true;
            UiTests.ButtonByText(form, "删除账号").PerformClick();
            Assert.Empty(host.Read().Accounts);
        }

        [Fact]
        public void ExitClosesSharesAndDisablesAccountsAndTheNextStartRestoresThem()
        {
            ManagedAccount reader = CreateAccount("share_reader");
            Assert.True(CreateShare("团队", Folder("team"), Grant(reader, AccessLevel.ReadOnly)).Succeeded);
            ExitRecoverySummary suspended = Part<ExitRecoveryCoordinator>("exitRecovery").Suspend(true, true);
            Assert.True(suspended.Succeeded);
            Assert.Empty(host.Read().Shares);
            Assert.False(host.Read().Accounts.Single().Enabled);
            Assert.True(State().ExitRecovery.Pending);

            // The new composition's only link to the old one is the folder, so Restore works from
            // what Suspend wrote there.
            Restart();
            ExitRecoverySummary restored = Part<ExitRecoveryCoordinator>("exitRecovery").Restore();
            Assert.True(restored.Succeeded, string.Join("；", restored.Errors));
            Assert.Equal("团队", host.Read().Shares.Single().Name);
            Assert.True(host.Read().Accounts.Single().Enabled);
            Assert.False(State().ExitRecovery.Pending);

            // A share of that name that no longer is the tool's own (here pointed elsewhere) is left standing.
            host.Change(state => { state.Shares.Single().Path = Folder("elsewhere"); return 0; });
            ExitRecoverySummary conflict = Part<ExitRecoveryCoordinator>("exitRecovery").Suspend(true, false);
            Assert.Contains("同名共享已存在", conflict.Errors.Single());
            Assert.Equal(Folder("elsewhere"), host.Read().Shares.Single().Path);
        }

        /// <summary>Plugs in a removable volume that the folder stands for, its mount path written as the README shows it.</summary>
        private VolumeIdentity PlugIn(string usb)
        {
            // Capacity 1 << 30 is 1,073,741,824 bytes; the volume is present and removable, and
            // its mount path is the given folder, which the launcher's path lookup matches
            // (trailing '/' ignored) to return this VolumeGuid.
            VolumeIdentity identity = new VolumeIdentity { VolumeGuid = @"\\?\Volume{6a1b2c3d-0000-4000-8000-00000000a001}\", VolumeSerial = "1A2B", FileSystem = "NTFS", Label = "资料盘", Capacity = 1 << 30 };
            host.Change(state => { state.Volumes.Add(new HostVolume { Identity = identity, MountPath = usb, Removable = true, Present = true }); return 0; });
            return identity;
        }

        [Fact]
        public void TheWizardsUsbTargetsGoUnderTheStableMountAndAnUnpluggedVolumeIsReportedAtStart()
        {
            string usb = Folder("usb");
            string projects = Folder(Path.Combine("usb", "projects"));
            PlugIn(usb);
            ManagedAccount reader = CreateAccount("share_reader");
            IList<ShareCreateCommand> commands;
            using (ShareWizardForm wizard = new ShareWizardForm())
            {
                wizard.LoadAccounts(new[] { new WizardAccountRow { Sid = reader.Sid, UserName = reader.UserName } });
                // BuildCommands is private, so it is invoked by reflection with the wizard holding
                // the account list and two targets: a folder on the volume and the volume's mount
                // folder itself.
                commands = (IList<ShareCreateCommand>)typeof(ApplicationComposition).GetMethod("BuildCommands", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(composition, new object[]
                {
                    wizard, new List<WizardShareTarget> { new WizardShareTarget { TargetPath = projects, ShareName = "项目" }, new WizardShareTarget { TargetPath = usb, ShareName = "U盘" } },
                });
            }
            // The subfolder goes through the stable mount with RelativePath "projects" and no
            // whole-volume confirmation; the mount folder itself gets an empty RelativePath and
            // the whole volume confirmed.
            Assert.True(commands[0].UsesStableMount && !commands[0].WholeVolumeConfirmed);
            Assert.Equal("projects", commands[0].RelativePath);
            Assert.True(commands[1].UsesStableMount && commands[1].WholeVolumeConfirmed);
            Assert.Equal(string.Empty, commands[1].RelativePath);
            OperationResult created = Part<ShareCoordinator>("shares").Create(commands[0]);
            Assert.True(created.Succeeded, created.Message);
            // Two GetDirectoryName steps climb from the stable path to the Mounts folder: for
            // <folder>/Mounts/X/projects the first gives <folder>/Mounts/X, the second
            // <folder>/Mounts.
            Assert.Equal(Path.Combine(folder, "Mounts"), Path.GetDirectoryName(Path.GetDirectoryName(State().Shares.Single().StableTargetPath)));
            File.WriteAllText(Path.Combine(projects, "plan.txt"), "plan");
            // A file written into the real folder is visible through the host share's path, so the
            // share reaches the same files through the stable mount.
            Assert.True(File.Exists(Path.Combine(host.Read().Shares.Single().Path, "plan.txt")));

            // The volume is marked absent before the restart, so the new start finds it missing
            // and reports an issue under the share name.
            host.Change(state => { state.Volumes.Single().Present = false; return 0; });
            Restart();
            Open();
            ShownWhen(snapshot => snapshot.AccessIssues.Any(issue => issue.StartsWith("项目：", StringComparison.Ordinal)));
        }

        [Fact]
        public void UsbShareGoesOfflineComesBackAndAChangedPathNeedsRepair()
        {
            string usb = Folder("usb");
            VolumeIdentity identity = PlugIn(usb);
            ManagedAccount reader = CreateAccount("share_reader");
            ShareCreateCommand command = new ShareCreateCommand
            {
                ShareId = Guid.NewGuid(),
                ShareName = "U盘",
                TargetPath = usb,
                WholeVolumeConfirmed = true,
                UsesStableMount = true,
                Volume = identity,
                RelativePath = string.Empty,
                SupportsFileSystemAcls = true,
                FirewallRule = new FirewallRuleBuilder().Build("default"),
            };
            command.Assignments.Add(Grant(reader, AccessLevel.ReadOnly));
            OperationResult created = Part<ShareCoordinator>("shares").Create(command);
            Assert.True(created.Succeeded, created.ErrorCode + " " + created.Message);
            ManagedShare share = State().Shares.Single();
            Assert.StartsWith(Path.Combine(folder, "Mounts"), share.StableTargetPath);
            DeviceRecoveryCoordinator recovery = Part<DeviceRecoveryCoordinator>("deviceRecovery");
            Assert.Equal(DeviceRecoveryStatus.Online, recovery.Reconcile(share).Status);

            // Reconcile follows the host volume's Present flag: absent gives Offline, present
            // again gives Online without any repair.
            host.Change(state => { state.Volumes.Single().Present = false; return 0; });
            Assert.Equal(DeviceRecoveryStatus.Offline, recovery.Reconcile(share).Status);
            host.Change(state => { state.Volumes.Single().Present = true; return 0; });
            Assert.Equal(DeviceRecoveryStatus.Online, recovery.Reconcile(share).Status);

            // Pointing the host share straight at the mount folder, away from the stable path,
            // makes Reconcile ask for a repair confirmation and give the path the share should
            // have.
            host.Change(state => { state.Shares.Single().Path = usb; return 0; });
            DeviceRecoveryResult moved = recovery.Reconcile(share);
            Assert.Equal(DeviceRecoveryStatus.NeedsRepairConfirmation, moved.Status);
            Assert.True(Part<ISmbShareGateway>("smbGateway").UpdatePath(share.ShareName, moved.ExpectedPath).Succeeded);
            Assert.Equal(DeviceRecoveryStatus.Online, recovery.Reconcile(share).Status);
        }

        private object Inspect(ManagedShare share)
        {
            // InspectShare is private and its result type is not named here, so Flag reads its
            // bool properties by reflection.
            return typeof(ApplicationComposition).GetMethod("InspectShare", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(composition, new object[] { share });
        }

        private static bool Flag(object check, string name)
        {
            return (bool)check.GetType().GetProperty(name).GetValue(check);
        }

        [Fact]
        public void CheckFindsAMissingOrMovedShareAndTheRepairRestoresIt()
        {
            ManagedAccount reader = CreateAccount("share_reader");
            string team = Folder("team");
            Assert.True(CreateShare("团队", team, Grant(reader, AccessLevel.ReadOnly)).Succeeded);
            ManagedShare share = State().Shares.Single();
            Assert.True(Flag(Inspect(share), "Healthy"));
            ISmbShareGateway smb = Part<ISmbShareGateway>("smbGateway");

            // With every host share gone the check offers a repair that recreates the share.
            host.Change(state => { state.Shares.Clear(); return 0; });
            object missing = Inspect(share);
            Assert.True(Flag(missing, "CanRepair") && Flag(missing, "Recreate"));
            // BuildShareRestoreRequest is private and static, so it is invoked with a null target;
            // its request goes through the SMB gateway's normal Create.
            ShareCreateRequest restore = (ShareCreateRequest)typeof(ApplicationComposition).GetMethod("BuildShareRestoreRequest", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { share });
            Assert.True(smb.Create(restore).Succeeded);
            Assert.True(Flag(Inspect(share), "Healthy"));

            // A share that exists but points elsewhere is repairable without recreating it:
            // UpdatePath back to the team folder is enough.
            host.Change(state => { state.Shares.Single().Path = Folder("elsewhere"); return 0; });
            object moved = Inspect(share);
            Assert.True(Flag(moved, "CanRepair") && !Flag(moved, "Recreate"));
            Assert.True(smb.UpdatePath(share.ShareName, team).Succeeded);
            Assert.True(Flag(Inspect(share), "Healthy"));
        }

        [Fact]
        public void StartAtLogonIsSetAndClearedAndAForeignTaskIsRefused()
        {
            IStartupGateway startup = Part<IStartupGateway>("startupGateway");
            // The composition's own task spec is used, so the name is the one the tool registers.
            StartupTaskSpec spec = Part<StartupTaskSpec>("startupSpec");
            Assert.True(startup.Ensure(spec).Succeeded);
            Assert.Equal(spec.Name, host.Read().Tasks.Single().Name);
            Assert.True(startup.Delete(spec.Name).Succeeded);
            host.Change(state => { state.Tasks.Add(new StartupTaskSpec { Name = spec.Name, Description = "other", Executable = "/usr/bin/other" }); return 0; });
            Assert.Equal("STARTUP_TASK_CONFLICT", startup.Ensure(spec).ErrorCode);
            Assert.Equal("other", host.Read().Tasks.Single().Description);
        }

        [Fact]
        public void AnUnfinishedTransactionLocksChangesAndAMissingCapabilityBlocksCreation()
        {
            Assert.False(Part<bool>("recoveryBlocked"));
            Assert.True(Part<CapabilityReport>("capabilities").CanCreateShare);
            // A journal entry that is begun and never finished stands for a transaction cut short.
            new RecoveryJournal(Path.Combine(folder, "recovery.json")).Begin(Guid.NewGuid(), new[] { "share" });
            // Compose reads the capabilities from host.json only when it builds the composition,
            // so this change and the journal entry both take effect through Restart.
            host.Change(state => { state.Capabilities.FirewallComAvailable = false; return 0; });
            Restart();
            Assert.True(Part<bool>("recoveryBlocked"));
            Assert.False(Part<CapabilityReport>("capabilities").CanCreateShare);
        }
    }
}
