/*
 * Runs layout checks on two dialogs without showing them. Each window's content is moved into a
 * Border host, scaled through a LayoutTransform and given a font size. It is then measured and
 * arranged at a computed size, and its visual tree is walked to assert that buttons fit their
 * captions and that named elements stay inside their containers. Every failed Require throws. Run
 * catches that exception, writes the checks gathered so far plus the exception to result.log in a
 * temp folder, and returns false. A few combinations also save PNG snapshots to that folder.
 */
using AuthCodeDesk.Services;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AuthCodeDesk;

internal static partial class DialogLayoutTests
{
    /// <summary>
    /// The loops cover 4 scales and 2 font sizes with three checks each, giving 24 entries on
    /// success. The first failure stops all remaining combinations.
    /// </summary>
    public static bool Run()
    {
        var output = Path.Combine(Path.GetTempPath(), "CYRINO.SafePass.DialogLayouts");
        // CreateDirectory does nothing when the folder already exists, so repeated runs overwrite
        // result.log and the PNGs.
        Directory.CreateDirectory(output);
        var checks = new List<string>();
        try
        {
            foreach (var scale in new[] { 1.0, 1.25, 1.5, 2.0 })
            {
                foreach (var fontSize in new[] { 12.0, 18.0 })
                {
                    CheckNameDialog(scale, fontSize, output, checks);
                    CheckOptions(scale, fontSize, false, output, checks);
                    CheckOptions(scale, fontSize, true, output, checks);
                }
            }
            File.WriteAllText(Path.Combine(output, "result.log"),
                "DIALOG_LAYOUT_TEST_OK\n" + string.Join('\n', checks));
            return true;
        }
        catch (Exception ex)
        {
            File.WriteAllText(Path.Combine(output, "result.log"), string.Join('\n', checks) + "\n" + ex);
            return false;
        }
    }

    private static void CheckNameDialog(double scale, double fontSize, string output, List<string> checks)
    {
        var dialog = new GroupDialog("Lokalen Tresor zu Dropbox übertragen", "DEMO_Tresor", "Name des Tresors in Dropbox");
        var field = (TextBox)dialog.FindName("NameBox");
        var host = Prepare(dialog, scale, fontSize);
        // Example: at scale 1.5, a dialog 400 units wide gives min(600, 1366) - 24 = 576.
        var width = Math.Min(dialog.Width * scale, 1366) - 16 * scale;
        // Measuring with unbounded height yields the content's natural height, which is used below
        // when the dialog sizes to its content.
        host.Measure(new Size(width, double.PositiveInfinity));
        // A dialog that sizes to its height gets its desired height capped at 728. Otherwise it
        // gets its fixed Height minus 40, scaled.
        var height = dialog.SizeToContent == SizeToContent.Height
            ? Math.Min(host.DesiredSize.Height, 728)
            : (dialog.Height - 40) * scale;
        Arrange(host, width, height);

        foreach (var button in Descendants<Button>(host))
        {
            CheckButton(button, host);
        }
        CheckInside(field, host, "Name field");
        Require(dialog.SizeToContent == SizeToContent.Height, "Name dialog must grow with its content");
        // Only one combination is rendered, so a single reference snapshot is produced.
        if (scale == 1.0 && fontSize == 12.0)
        {
            Render(host, output, "dropbox-name.png");
        }
        checks.Add($"Name dialog: scale={scale}, text={fontSize}, buttons and field visible");
    }

    private static void CheckOptions(double scale, double fontSize, bool compact, string output, List<string> checks)
    {
        var dialog = new OptionsWindow(true, VaultProtectionMode.Password, false, false);
        Require(((CheckBox)dialog.FindName("ProgramHelloCheckBox")).IsEnabled,
            "Program Hello gate must remain available for password/Dropbox vaults");
        var confirm = (PasswordBox)dialog.FindName("ConfirmPasswordBox");
        var hint = (TextBlock)dialog.FindName("ProtectionHintText");
        var status = (TextBlock)dialog.FindName("StatusText");
        var passwordFields = (FrameworkElement)dialog.FindName("PasswordFields");
        var host = Prepare(dialog, scale, fontSize);
        // Compact runs use MinWidth and MinHeight. Full runs cap the logical size at 1366/scale by
        // 768/scale, so the scaled result never exceeds 1366 by 768. For example, at scale 2 the
        // width cap is 683.
        var width = (compact ? dialog.MinWidth : Math.Min(dialog.Width, 1366 / scale)) * scale - 16 * scale;
        var height = (compact ? dialog.MinHeight : Math.Min(dialog.Height, 768 / scale)) * scale - 40 * scale;
        Arrange(host, width, height);
        // The Border around the password fields serves as the card that the confirm box and the
        // hint must fit inside.
        var panel = Ancestor<Border>(passwordFields);
        CheckInside(confirm, panel, "Confirm password field inside its card");
        CheckInside(hint, panel, "Protection hint inside its card");
        // The scroller is found by name in the visual tree, and the scroll checks below depend on
        // it.
        var scroller = Descendants<ScrollViewer>(host).FirstOrDefault(s => s.Name == "OptionsScrollViewer");
        Require(scroller != null, "Options need a scrollable body for small working areas");

        // Footer buttons are matched by their caption text, so changing those labels makes this
        // count fail.
        var buttons = Descendants<Button>(host)
            .Where(b => b.Content is "Abbrechen" or "Übernehmen").ToArray();
        Require(buttons.Length == 2, "Both footer buttons exist");
        foreach (var button in buttons)
        {
            CheckButton(button, host);
        }
        // After scrolling to the bottom and relaying out, the confirm field and the hint must lie
        // within the presenter's viewport, which proves they can be reached in small areas.
        // Scrolling back to the top restores the state for the checks that follow.
        scroller!.ScrollToBottom();
        host.UpdateLayout();
        var presenter = Descendants<ScrollContentPresenter>(scroller).First();
        CheckInside(confirm, presenter, "Confirm password field reachable by scrolling");
        CheckInside(hint, presenter, "Protection hint reachable by scrolling");
        scroller.ScrollToTop();
        host.UpdateLayout();

        if (scale == 1.0 && fontSize == 12.0 && !compact)
        {
            Render(host, output, "options-password.png");
        }

        // A long two-sentence message tests wrapping. After relayout it must stay within the host
        // and must not overlap either footer button.
        status.Text = "Das neue Tresorkennwort muss mindestens 12 Zeichen lang sein. Die beiden neuen Kennwörter stimmen nicht überein.";
        Arrange(host, width, height);
        CheckInside(status, host, "Validation message");
        var statusBounds = Bounds(status, host);
        foreach (var button in buttons)
        {
            CheckButton(button, host);
            Require(!statusBounds.IntersectsWith(Bounds(button, host)), "Validation text overlaps a button");
        }
        if (scale == 1.5 && fontSize == 12.0 && !compact)
        {
            Render(host, output, "options-scaled-error.png");
        }

        status.Text = string.Empty;
        ((RadioButton)dialog.FindName("HelloModeRadio")).IsChecked = true;
        Arrange(host, width, height);
        // Switching to Hello mode must collapse the password fields while the buttons still fit.
        // Switching back must make the fields visible again.
        Require(passwordFields.Visibility == Visibility.Collapsed, "Hello mode hides password fields");
        foreach (var button in buttons)
        {
            CheckButton(button, host);
        }
        ((RadioButton)dialog.FindName("PasswordModeRadio")).IsChecked = true;
        Arrange(host, width, height);
        Require(passwordFields.Visibility == Visibility.Visible, "Returning to password mode restores fields");
        checks.Add($"Options: scale={scale}, text={fontSize}, compact={compact}, scroll/error/mode checks passed");
    }

    /// <summary>
    /// Detaches the window's content, because an element can have only one parent, and reparents it
    /// under a Border so it can be laid out without showing the window. Background, resources and
    /// font family are copied so that styles and inherited text settings still apply. The scale
    /// goes into a LayoutTransform so that layout itself sees the scaled size.
    /// </summary>
    private static Border Prepare(Window window, double scale, double fontSize)
    {
        var content = (FrameworkElement)window.Content!;
        window.Content = null;
        var host = new Border
        {
            Child = content,
            Background = window.Background,
            Resources = window.Resources,
            UseLayoutRounding = true
        };
        TextElement.SetFontFamily(host, window.FontFamily);
        TextElement.SetFontSize(host, fontSize);
        content.LayoutTransform = new ScaleTransform(scale, scale);
        return host;
    }

    /// <summary>
    /// Measure must come before Arrange. UpdateLayout then flushes pending passes so that the
    /// Actual sizes read afterwards are current.
    /// </summary>
    private static void Arrange(FrameworkElement host, double width, double height)
    {
        host.Measure(new Size(width, height));
        host.Arrange(new Rect(0, 0, width, height));
        host.UpdateLayout();
    }

    /// <summary>
    /// Measures the caption in the button's own typeface and size and requires ActualWidth and
    /// ActualHeight to cover the text plus padding, with 1 unit of tolerance. Both sides are in the
    /// button's local units, so the scale transform does not affect this comparison.
    /// </summary>
    private static void CheckButton(Button button, FrameworkElement host)
    {
        var text = new FormattedText(button.Content?.ToString() ?? string.Empty, CultureInfo.GetCultureInfo("de-DE"),
            FlowDirection.LeftToRight,
            new Typeface(button.FontFamily, button.FontStyle, button.FontWeight, button.FontStretch),
            button.FontSize, Brushes.Black, 1.0);
        Require(button.ActualHeight + 1 >= text.Height + button.Padding.Top + button.Padding.Bottom,
            $"Button '{button.Content}' is too short: {button.ActualHeight:0.0}");
        Require(button.ActualWidth + 1 >= text.Width + button.Padding.Left + button.Padding.Right,
            $"Button '{button.Content}' is too narrow");
        CheckInside(button, host, $"Button '{button.Content}' inside client area");
    }

    private static Rect Bounds(FrameworkElement child, Visual ancestor)
    {
        // TransformToAncestor applies every transform on the way up, including the scale, so the
        // rectangle is in the ancestor's coordinates.
        return child.TransformToAncestor(ancestor)
            .TransformBounds(new Rect(new Point(0, 0), child.RenderSize));
    }

    private static void CheckInside(FrameworkElement child, FrameworkElement ancestor, string check)
    {
        var bounds = Bounds(child, ancestor);
        // A collapsed or zero-size element fails. The 1-unit margin on each edge absorbs layout
        // rounding.
        Require(child.ActualHeight > 0 && child.ActualWidth > 0 &&
                bounds.Left >= -1 && bounds.Top >= -1 &&
                bounds.Right <= ancestor.ActualWidth + 1 &&
                bounds.Bottom <= ancestor.ActualHeight + 1,
            $"{check}: {bounds} outside {ancestor.ActualWidth:0.0} x {ancestor.ActualHeight:0.0}");
    }

    /// <summary>
    /// Walks the visual tree depth-first, including template parts, and yields matches in
    /// pre-order. The parent itself is never yielded.
    /// </summary>
    private static IEnumerable<T> Descendants<T>(DependencyObject parent) where T : DependencyObject
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T match)
            {
                yield return match;
            }
            foreach (var grandchild in Descendants<T>(child))
            {
                yield return grandchild;
            }
        }
    }

    private static void Render(FrameworkElement content, string output, string filename)
    {
        // The bitmap is sized at 96 DPI from the host's actual size, rounded up, and that size
        // already includes the scale.
        var bitmap = new RenderTargetBitmap((int)Math.Ceiling(content.ActualWidth), (int)Math.Ceiling(content.ActualHeight), 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(content);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(Path.Combine(output, filename));
        encoder.Save(stream);
    }

    private static void Require(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidOperationException(message);
        }
    }
}
