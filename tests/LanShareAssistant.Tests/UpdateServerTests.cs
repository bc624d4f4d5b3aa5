/*
 * Runs a real update check and download through the composition that StandInLauncher builds for a
 * fresh folder, using the server at DefaultManifestUrl instead of an in-memory fake. The package
 * is saved inside that folder under the release's own file name.
 */
using System;
using System.IO;
using System.Reflection;
using LanShareAssistant.Application.Updates;
using LanShareAssistant.Domain;
using LanShareAssistant.StandIn;
using Xunit;

namespace LanShareAssistant.Tests
{
    /// <summary>Needs the stand-in update server (stubs/update-server.sh start), as .ci/run starts it.</summary>
    public sealed class UpdateServerTests
    {
        [Fact]
        public void UpdateCheckFindsTheNewReleaseAndDownloadsAVerifiedPackage()
        {
            string folder = Path.Combine(Path.GetTempPath(), "lsa-update-job-" + Guid.NewGuid());
            using (ApplicationComposition composition = StandInLauncher.Compose(folder, StandInLauncher.DefaultManifestUrl))
            {
                // The coordinator comes from the private updates field by reflection, so the test
                // uses the exact instance the composition wired up, and renaming that field breaks
                // the test.
                UpdateCoordinator updates = (UpdateCoordinator)typeof(ApplicationComposition).GetField("updates", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(composition);
                OperationResult<UpdateCheck> check = updates.Check();
                Assert.True(check.Succeeded, check.Message);
                Assert.True(check.Value.UpdateAvailable);
                string package = Path.Combine(folder, check.Value.Release.FileName);
                // The result's Message is passed to the assert, so a failed download reports why.
                OperationResult downloaded = updates.Gateway.Download(check.Value.Release, package);
                Assert.True(downloaded.Succeeded, downloaded.Message);
                Assert.True(File.Exists(package));
            }
        }
    }
}
