/*
 * Dialog that asks for a single name, prefilled with the given text, which is selected on load; OK
 * closes it with a true result only when the trimmed name is not empty.
 */
using System.Windows;

namespace AuthCodeDesk;

/// <summary>
/// Asks for one name.
/// </summary>
public partial class GroupDialog : Window
{
    public string GroupName => NameBox.Text.Trim();

    public GroupDialog(string title, string text, string label)
    {
        InitializeComponent();
        Title = title;
        NameBox.Text = text;
        LabelText.Text = label;
        Loaded += (_, _) =>
        {
            NameBox.Focus();
            NameBox.SelectAll();
        };
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // A blank name keeps the dialog open with an error message.
        if (GroupName.Length == 0)
        {
            ErrorText.Text = "Bitte einen Namen eingeben.";
            return;
        }
        DialogResult = true;
    }
}
