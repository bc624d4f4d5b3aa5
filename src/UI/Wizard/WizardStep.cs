/*
 * Lists the wizard's six steps, from target selection through review, in declaration order.
 */
namespace LanShareAssistant.UI.Wizard
{
    public enum WizardStep
    {
        Target,
        ShareInfo,
        Accounts,
        Permissions,
        Network,
        Review
    }
}
