/*
 * Keeps a window's maximum and current size within the desktop work area.
 */
using System.Windows;

namespace DocumentToImage.Services;

public static class WindowSizing
{
    public static void ClampToWorkArea(Window window)
    {
        Rect workArea = SystemParameters.WorkArea;
        // A NaN, zero or negative limit counts as unset and is replaced with the work-area size,
        // as is any limit larger than it.
        if (double.IsNaN(window.MaxHeight) || window.MaxHeight <= 0 || window.MaxHeight > workArea.Height)
            window.MaxHeight = workArea.Height;
        if (double.IsNaN(window.MaxWidth) || window.MaxWidth <= 0 || window.MaxWidth > workArea.Width)
            window.MaxWidth = workArea.Width;
        if (!double.IsNaN(window.Height) && window.Height > workArea.Height) window.Height = workArea.Height;
        if (!double.IsNaN(window.Width) && window.Width > workArea.Width) window.Width = workArea.Width;
    }
}
