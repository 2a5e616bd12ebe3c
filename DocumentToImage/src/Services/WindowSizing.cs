using System.Windows;

namespace DocumentToImage.Services;

public static class WindowSizing
{
    public static void ClampToWorkArea(Window window)
    {
        Rect wa = SystemParameters.WorkArea;
        // NaN, zero or negative limits count as unset and are replaced by the work area size.
        if (double.IsNaN(window.MaxHeight) || window.MaxHeight <= 0 || window.MaxHeight > wa.Height)
            window.MaxHeight = wa.Height;
        if (double.IsNaN(window.MaxWidth) || window.MaxWidth <= 0 || window.MaxWidth > wa.Width)
            window.MaxWidth = wa.Width;
        // NaN means auto size; only explicit sizes are shrunk to fit.
        if (!double.IsNaN(window.Height) && window.Height > wa.Height) window.Height = wa.Height;
        if (!double.IsNaN(window.Width) && window.Width > wa.Width) window.Width = wa.Width;
    }
}
