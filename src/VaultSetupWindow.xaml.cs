/*
 * Dialog that collects the protection for a new vault and closes with DialogResult true only after
 * the choice passes its checks; the caller then reads SelectedMode and VaultPassword.
 */
using System.Windows;
using AuthCodeDesk.Services;

namespace AuthCodeDesk;

/// <summary>
/// Chooses the protection of a new vault: a portable password or Windows Hello.
/// </summary>
public partial class VaultSetupWindow : Window
{
    public VaultProtectionMode SelectedMode => HelloModeRadio.IsChecked == true
        ? VaultProtectionMode.WindowsHello
        : VaultProtectionMode.Password;
    public string VaultPassword => NewPasswordBox.Password;

    public VaultSetupWindow(int entryCount, int passwordCount, bool firstLegacyImport, bool allowWindowsHello)
    {
        InitializeComponent();
        // The import line shows only for the first import of an older vault.
        ImportText.Text = firstLegacyImport
            ? $"Der bisherige Tresor wird übernommen: {entryCount} Authcodes und {passwordCount} Kennwörter."
            : string.Empty;
        // When Windows Hello is not allowed its option is disabled; password mode is preselected
        // either way.
        HelloModeRadio.IsEnabled = allowWindowsHello;
        PasswordModeRadio.IsChecked = true;
    }

    private void ProtectionMode_Changed(object sender, RoutedEventArgs e) =>
        PasswordFields.Visibility = SelectedMode == VaultProtectionMode.Password ? Visibility.Visible : Visibility.Collapsed;

    private async void Create_Click(object sender, RoutedEventArgs e)
    {
        // Hello mode must pass a verification before the dialog accepts and skips the password
        // checks; password mode needs at least 12 characters, typed the same in both boxes.
        if (SelectedMode == VaultProtectionMode.WindowsHello)
        {
            var result = await WindowsHelloService.VerifyAsync("Tresor an Windows Hello binden");
            if (!result.Success)
            {
                StatusText.Text = result.Message;
                return;
            }
        }
        else if (NewPasswordBox.Password.Length < 12)
        {
            StatusText.Text = "Das Tresorkennwort muss mindestens 12 Zeichen lang sein.";
            return;
        }
        else if (NewPasswordBox.Password != ConfirmPasswordBox.Password)
        {
            StatusText.Text = "Die beiden Kennwörter stimmen nicht überein.";
            return;
        }
        DialogResult = true;
    }
}
