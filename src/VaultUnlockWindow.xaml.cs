/*
 * Unlock dialog that depends on the vault's protection mode: for a password vault the button just
 * closes with DialogResult true and the caller reads VaultPassword, while for a Windows Hello
 * vault it runs the verification and closes only on success, otherwise showing the message and
 * enabling the button again.
 */
using System.Windows;
using AuthCodeDesk.Services;

namespace AuthCodeDesk;

/// <summary>
/// Asks for the vault password, or for Windows Hello when the vault is bound to the account.
/// </summary>
public partial class VaultUnlockWindow : Window
{
    private readonly VaultProtectionMode _mode;

    public string VaultPassword => PasswordBox.Password;

    public VaultUnlockWindow(VaultProtectionMode mode, string? error = null, bool allowWindowsHello = true)
    {
        InitializeComponent();
        _mode = mode;
        ErrorText.Text = error ?? string.Empty;
        if (mode == VaultProtectionMode.Password)
        {
            PromptText.Text = "Bitte das Tresorkennwort eingeben.";
            Loaded += (_, _) => PasswordBox.Focus();
            return;
        }

        PromptText.Text = "Bitte die Identität mit Windows Hello bestätigen.";
        PasswordBox.Visibility = Visibility.Collapsed;
        UnlockButton.IsEnabled = allowWindowsHello;
        if (allowWindowsHello)
        {
            // The Hello prompt starts by itself once the window is shown; when Hello is not
            // allowed, the button stays disabled.
            Loaded += Unlock_Click;
        }
    }

    private async void Unlock_Click(object sender, RoutedEventArgs e)
    {
        if (_mode == VaultProtectionMode.Password)
        {
            DialogResult = true;
            return;
        }

        // Disabled during the prompt so a second click cannot start another verification.
        UnlockButton.IsEnabled = false;
        var result = await WindowsHelloService.VerifyAsync("AuthCodeDesk entsperren");
        if (result.Success)
        {
            DialogResult = true;
            return;
        }
        ErrorText.Text = result.Message;
        UnlockButton.IsEnabled = true;
    }
}
