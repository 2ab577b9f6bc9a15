/*
 * Puts a window back where the settings say it was, but only when that place can still be seen:
 * a monitor may have been unplugged or rearranged since, and a window restored off every screen
 * could not be reached. Otherwise the window keeps the position its markup gives it.
 */
using System.Windows;

namespace BellaVel.Desktop.Services;

/// <summary>Restores saved window positions.</summary>
public static class WindowPlacement
{
    /// <summary>How much of the title bar, from the window's top-left corner, must be on a screen.</summary>
    private static readonly Size Grip = new(48, 16);

    /// <summary>
    /// Moves the window to the saved position when both coordinates are known and the start of its
    /// title bar lies on the desktop that the screens make up.
    /// </summary>
    public static void Restore(Window window, double? left, double? top)
    {
        if (left is not { } x || top is not { } y)
        {
            return;
        }
        var desktop = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
        if (!desktop.Contains(new Rect(new Point(x, y), Grip)))
        {
            return;
        }
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Left = x;
        window.Top = y;
    }
}
