/*
 * Defines whether closing minimizes to the tray or exits, plus lifetime calls to hide the window
 * and dispose monitoring.
 */
namespace LanShareAssistant.UI.Tray
{
    public enum CloseBehavior
    {
        MinimizeToTray,
        ExitApplication
    }

    public interface IApplicationLifetime
    {
        void HideMainWindow();
        void DisposeMonitoring();
    }
}
