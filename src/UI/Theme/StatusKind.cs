/*
 * Defines nine status kinds, from normal through degraded, within the UI theme namespace.
 */
namespace LanShareAssistant.UI.Theme
{
    public enum StatusKind
    {
        Normal,
        Warning,
        Error,
        Offline,
        Busy,
        Neutral,
        Success,
        Info,
        Degraded
    }
}
