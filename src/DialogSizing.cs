using System.Windows;

namespace AuthCodeDesk;

public static class DialogSizing
{
    /// <summary>
    /// Caps the window to the screen's working area, so that small or scaled screens still show it whole.
    /// </summary>
    public static void LimitToWorkingArea(Window window)
    {
        window.MaxWidth = SystemParameters.WorkArea.Width;
        window.MaxHeight = SystemParameters.WorkArea.Height;
    }
}
