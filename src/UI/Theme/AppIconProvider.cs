/*
 * Returns an icon the caller owns and may dispose: a clone of the executable's associated icon, or
 * a clone of the system application icon when extraction throws or yields null.
 */
using System;
using System.Drawing;

namespace LanShareAssistant.UI.Theme;

public static class AppIconProvider
{
    public static Icon GetCopy()
    {
        try
        {
            Icon extracted = Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath);
            if (extracted != null)
            {
                Icon copy = (Icon)extracted.Clone();
                extracted.Dispose();
                return copy;
            }
        }
        catch (Exception)
        {
        }
        return (Icon)SystemIcons.Application.Clone();
    }
}
