/*
 * Immutable result of one update check: whether the parsed latest version is strictly higher than
 * the running one, both versions, and the manifest they came from.
 */
using System;

namespace LanShareAssistant.Application.Updates
{
    public sealed class UpdateCheck
    {
        public UpdateCheck(bool updateAvailable, Version currentVersion, Version latestVersion, ReleaseManifest release)
        { UpdateAvailable = updateAvailable; CurrentVersion = currentVersion; LatestVersion = latestVersion; Release = release; }
        public bool UpdateAvailable { get; private set; }
        public Version CurrentVersion { get; private set; }
        public Version LatestVersion { get; private set; }
        public ReleaseManifest Release { get; private set; }
    }
}
