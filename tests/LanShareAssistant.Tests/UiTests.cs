/*
 * Builds the WinForms UI through ApplicationComposition and ShareWizardForm and drives it as a
 * user would, by finding controls and clicking buttons. Descendants walks the whole control tree,
 * and ButtonByText and the tests search that tree by type, text or Tag. Test parallelization is
 * switched off for the whole assembly, so these forms and the tray icon never run alongside other
 * tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using LanShareAssistant.Domain;
using LanShareAssistant.Infrastructure.Storage;
using LanShareAssistant.StandIn;
using LanShareAssistant.UI.Dashboard;
using LanShareAssistant.UI.Shell;
using LanShareAssistant.UI.Wizard;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanShareAssistant.Tests
{
    public sealed class UiTests
    {
        /// <summary>
        /// Yields each child before its own children, recursing through Controls, so controls
        /// nested in panels or user controls are reached. The root itself is not returned.
        /// </summary>
        internal static IEnumerable<Control> Descendants(Control root)
        {
            foreach (Control child in root.Controls)
            {
                yield return child;
                foreach (Control nested in Descendants(child)) yield return nested;
            }
        }

        internal static Button ButtonByText(Control root, string text)
        {
            // First throws when no button has exactly this text, so a relabelled button fails the
            // test at the lookup.
            return Descendants(root).OfType<Button>().First(button => button.Text == text);
        }

        [Fact]
        public void DemoStartRegistersTheFivePagesWithDemoData()
        {
            using (ApplicationComposition composition = ApplicationComposition.ForDemo())
            using (MainForm form = composition.CreateMainForm())
            {
                foreach (string key in new[] { "overview", "shares", "accounts", "logs", "settings" })
                    Assert.True(form.HasPage(key), key);
                // The demo data must reach at least one ListView item whose text is the demo host
                // name, searched across every list in the form.
                Assert.Contains(Descendants(form).OfType<ListView>().SelectMany(list => list.Items.Cast<ListViewItem>()), item => item.Text == "OFFICE-DEMO");
            }
        }

        [Fact]
        public void TrayStartHidesTheWindowClosingGoesToTrayAndTheMenuOpensOrExits()
        {
            using (ApplicationComposition composition = ApplicationComposition.ForDemo())
            using (MainForm form = composition.CreateMainForm())
            {
                // StartInTray comes before Show, and after a DoEvents pass the test expects the
                // window to still be hidden, so a later Show must not reveal it.
                composition.StartInTray(form);
                form.Show();
                System.Windows.Forms.Application.DoEvents();
                Assert.False(form.Visible);
                // The tray icon is read from the private trayIcon field by reflection, so renaming
                // that field breaks this test.
                NotifyIcon tray = (NotifyIcon)typeof(ApplicationComposition).GetField("trayIcon", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(composition);
                Assert.True(tray.Visible);
                // Menu item 0 opens the window and item 1 exits. Closing the form in between must
                // hide it without disposing it.
                tray.ContextMenuStrip.Items[0].PerformClick();
                Assert.True(form.Visible);
                form.Close();
                Assert.False(form.Visible);
                Assert.False(form.IsDisposed);
                tray.ContextMenuStrip.Items[1].PerformClick();
                // Exiting may either dispose the form or only hide it, and the test accepts both.
                Assert.True(form.IsDisposed || !form.Visible);
            }
        }

        [Fact]
        public void OverviewSwitchesBetweenViewsAndKeepsTheChoiceInState()
        {
            string folder = Path.Combine(Path.GetTempPath(), "lsa-overview-" + Guid.NewGuid());
            // Compose keeps its state.json in this folder, which the final assert reads back
            // through a separate JsonStateStore.
            using (ApplicationComposition composition = StandInLauncher.Compose(folder, StandInLauncher.DefaultManifestUrl))
            using (MainForm form = composition.CreateMainForm())
            {
                form.Show();
                CardDashboardControl cards = Descendants(form).OfType<CardDashboardControl>().Single();
                Assert.False(cards.Visible);
                // The cards view is picked by its button Tag, not its text. The choice must show
                // the cards, hide the operations dashboard and be saved as Cards right away.
                Descendants(form).OfType<Button>().Single(button => "segment:dashboard-cards".Equals(button.Tag)).PerformClick();
                Assert.True(cards.Visible);
                Assert.False(Descendants(form).OfType<OperationsDashboardControl>().Single().Visible);
                Assert.Equal("Cards", new JsonStateStore(Path.Combine(folder, "state.json")).Load().Settings.DashboardMode);
            }
        }

        [Fact]
        public void WizardRefusesMissingTargetsAndWalksSixStepsWithRealFolders()
        {
            string folder = Path.Combine(Path.GetTempPath(), "lsa-wizard-" + Guid.NewGuid());
            using (ShareWizardForm wizard = new ShareWizardForm())
            {
                wizard.Show();
                wizard.LoadAccounts(new[] { new WizardAccountRow { Sid = "S-1-5-21-1-2-3-1001", UserName = "share_a" } });
                TargetStepControl targets = Descendants(wizard).OfType<TargetStepControl>().Single();
                Button next = ButtonByText(wizard, "下一步");
                // Next starts disabled because no target has been added yet.
                Assert.False(next.Enabled);
                // The folder does not exist yet, so adding it leaves CanGoNext false. The final
                // asserts show the path stays in the list and counts once the folder is created.
                targets.AddTargetPath(folder);
                Assert.False(wizard.Model.CanGoNext);
                Directory.CreateDirectory(folder);
                targets.AddTargetPath(Path.GetTempPath());
                Assert.True(wizard.Model.CanGoNext);

                bool created = false;
                wizard.CreateRequested += delegate { created = true; };
                // Five clicks move through steps 1 to 5. The cast assumes the WizardStep values
                // match these numbers.
                for (int step = 1; step <= 5; step++)
                {
                    next.PerformClick();
                    Assert.Equal((WizardStep)step, wizard.Model.CurrentStep);
                }
                // Targets keep the order they were added in, and the temp path comes back in its
                // GetFullPath form. The first share name defaults to the folder's last path part,
                // and the loaded account defaults to read-only.
                Assert.Equal(new[] { folder, Path.GetFullPath(Path.GetTempPath()) }, wizard.ShareTargets.Select(target => target.TargetPath));
                Assert.Equal(Path.GetFileName(folder), wizard.ShareTargets[0].ShareName);
                Assert.Equal(AccessLevel.ReadOnly, wizard.Model.GetAccess("S-1-5-21-1-2-3-1001"));
                // A sixth click, made on the last step, raises CreateRequested instead of moving
                // on.
                next.PerformClick();
                Assert.True(created);
            }
        }
    }
}
