/*
 * Defines the network profile kinds the wizard distinguishes, including an unknown value.
 */
namespace LanShareAssistant.UI.Wizard
{
    public enum NetworkProfileKind
    {
        Unknown,
        Private,
        Public,
        DomainAuthenticated
    }
}
