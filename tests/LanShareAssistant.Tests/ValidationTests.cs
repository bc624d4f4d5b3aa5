/*
 * Exercises the validation layer with in-memory fakes: target-folder checks get injected link and
 * volume lookups instead of touching the disk, name validators are checked against supplied lists
 * of taken names, and the overlap detector is fed plain path strings. Every path is built under
 * the temp directory's drive root, so it is well formed on the running machine.
 */
using System.IO;
using LanShareAssistant.Application.Validation;
using Xunit;

namespace LanShareAssistant.Tests
{
    public sealed class ValidationTests
    {
        private static readonly string Root = Path.GetPathRoot(Path.GetTempPath());

        /// <summary>
        /// Builds a validator that protects the Windows and ProgramData folders under Root. The
        /// link check defaults to reporting no links, so only a test that passes its own predicate
        /// sees link errors.
        /// </summary>
        private static TargetPathValidator Validator(System.Func<string, bool> reparse = null)
        {
            return new TargetPathValidator(Root, reparse ?? (path => false), Path.Combine(Root, "Windows"), Path.Combine(Root, "ProgramData"));
        }

        [Fact]
        public void TargetPathRefusesSystemRootAndSystemFoldersButAcceptsOrdinaryFolders()
        {
            Assert.False(Validator().Validate(Root).IsValid);
            // A folder nested under the protected Windows folder is refused as well, not just the
            // folder itself.
            Assert.False(Validator().Validate(Path.Combine(Root, "Windows", "System32")).IsValid);
            ValidationResult ordinary = Validator().Validate(Path.Combine(Root, "data", "team"));
            Assert.True(ordinary.IsValid);
            Assert.False(ordinary.RequiresRiskConfirmation);
        }

        [Fact]
        public void TargetPathRefusesLinksAndAsksConfirmationForWholeVolumes()
        {
            // Every path is reported as a link here, so even an ordinary folder gets the link
            // error.
            Assert.Contains(Validator(path => true).Validate(Path.Combine(Root, "data")).Errors, error => error.Contains("符号链接"));
            string otherVolume = Path.Combine(Root, "mnt", "usb");
            // The third argument maps paths to volume ids. Any path other than these two yields
            // null.
            TargetPathValidator byVolume = new TargetPathValidator(Root, path => false, path => path == otherVolume ? "vol-usb" : path == Root ? "vol-system" : null);
            ValidationResult whole = byVolume.Validate(otherVolume);
            Assert.True(whole.IsValid);
            Assert.True(whole.RequiresRiskConfirmation);
            Assert.False(byVolume.Validate(Root).IsValid);
        }

        [Fact]
        public void ShareNameRulesRefuseInvalidHiddenTrailingAndTakenNames()
        {
            ShareNameValidator validator = new ShareNameValidator();
            Assert.True(validator.Validate("团队资料", new[] { "其他" }).IsValid);
            Assert.False(validator.Validate("a/b", new string[0]).IsValid);
            Assert.False(validator.Validate("admin$", new string[0]).IsValid);
            Assert.False(validator.Validate("资料.", new string[0]).IsValid);
            Assert.False(validator.Validate("  ", new string[0]).IsValid);
            Assert.False(validator.Validate("Docs", new[] { "docs" }).IsValid);
        }

        [Fact]
        public void AccountNameRulesRefuseInvalidReservedLongAndTakenNames()
        {
            AccountNameValidator validator = new AccountNameValidator();
            Assert.True(validator.Validate("share_team", new[] { "share_other" }).IsValid);
            Assert.False(validator.Validate("share/team", new string[0]).IsValid);
            Assert.False(validator.Validate("administrator", new string[0]).IsValid);
            // This name has 22 characters (6 for the prefix plus 16 letters), and the test expects
            // it to exceed the account name limit.
            Assert.False(validator.Validate("share_abcdefghijklmnop", new string[0]).IsValid);
            // Taken names are compared without regard to case.
            Assert.False(validator.Validate("Share_Team", new[] { "share_team" }).IsValid);
        }

        [Fact]
        public void OverlapDetectorFindsParentsAndChildrenButNotSiblings()
        {
            string data = Path.Combine(Root, "data");
            ShareOverlapDetector detector = new ShareOverlapDetector();
            Assert.Single(detector.FindConflicts(Path.Combine(data, "team"), new[] { data }));
            Assert.Single(detector.FindConflicts(data, new[] { Path.Combine(data, "team") }));
            // "database" begins with the text "data" but is a sibling folder, so matching must
            // follow path segments rather than a raw string prefix.
            Assert.Empty(detector.FindConflicts(Path.Combine(Root, "database"), new[] { data }));
        }
    }
}
