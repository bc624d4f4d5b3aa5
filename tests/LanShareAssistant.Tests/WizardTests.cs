/*
 * Walks the share wizard view model through each step. It shows that moving forward depends on the
 * current step's own validation state, and that creating the share also requires a private network
 * profile.
 */
using LanShareAssistant.Domain;
using LanShareAssistant.UI.Wizard;
using Xunit;

namespace LanShareAssistant.Tests
{
    public sealed class WizardTests
    {
        [Fact]
        public void StepsNeedValidTargetsNamesAnAccountAndThePrivateNetwork()
        {
            ShareWizardViewModel model = new ShareWizardViewModel();
            // No target validation has been set yet, so the first step cannot advance.
            Assert.False(model.CanGoNext);
            model.TargetValidation = WizardValidation.Success();
            Assert.True(model.CanGoNext);
            model.CurrentStep = WizardStep.ShareInfo;
            model.ShareValidation = WizardValidation.Error("共享名已存在。");
            Assert.False(model.CanGoNext);
            model.ShareValidation = WizardValidation.Success();
            model.CurrentStep = WizardStep.Permissions;
            model.Accounts.Add(new WizardAccountRow { Sid = "S-1-5-21-1-1-1-1001", UserName = "share_a" });
            // An account left with no access blocks the permissions step until it is given some.
            model.SetAccess("S-1-5-21-1-1-1-1001", AccessLevel.None);
            Assert.False(model.CanGoNext);
            model.SetAccess("S-1-5-21-1-1-1-1001", AccessLevel.ReadWrite);
            Assert.True(model.CanGoNext);
            model.CurrentStep = WizardStep.Network;
            model.NetworkProfile = NetworkProfileKind.Public;
            Assert.False(model.CanGoNext);
            Assert.False(model.CanCreate);
            model.NetworkProfile = NetworkProfileKind.Private;
            Assert.True(model.CanCreate);
            // The review shows the account's user name followed by its access label.
            Assert.Equal("share_a：读写", model.BuildReviewText());
        }
    }
}
