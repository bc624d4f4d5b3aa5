/*
 * Maps each status kind to a theme color. Some kinds share a color: Normal and Success both use
 * the success color, and Warning and Degraded both use the warning color. Offline and any unlisted
 * value fall back to the muted color.
 */
using System.Drawing;

namespace LanShareAssistant.UI.Theme
{
    public static class StatusPalette
    {
        public static Color ColorFor(StatusKind kind)
        {
            switch (kind)
            {
                case StatusKind.Normal: return UiTheme.Success;
                case StatusKind.Warning: return UiTheme.Warning;
                case StatusKind.Error: return UiTheme.Error;
                case StatusKind.Offline: return UiTheme.Muted;
                case StatusKind.Busy: return UiTheme.Busy;
                case StatusKind.Success: return UiTheme.Success;
                case StatusKind.Info: return UiTheme.Primary;
                case StatusKind.Degraded: return UiTheme.Warning;
                default: return UiTheme.Muted;
            }
        }
    }
}
