using System.Windows;
using System.Windows.Media;

namespace AuthCodeDesk;

internal static partial class DialogLayoutTests
{
    /// <summary>
    /// The nearest visual ancestor of type T.
    /// </summary>
    private static T Ancestor<T>(DependencyObject child) where T : DependencyObject
    {
        var parent = VisualTreeHelper.GetParent(child);
        return parent as T ?? Ancestor<T>(parent);
    }
}
