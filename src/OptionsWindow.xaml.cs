/*
 * Lets the user set tray and start-up Windows Hello options and pick the vault protection mode,
 * validating a new password before the dialog closes. The constructor seeds the controls from the
 * caller's values. UpdateProtectionFields then keeps SelectedMode, the password fields and the
 * hint text in step with the radio buttons. Apply_Click recomputes everything and validates it.
 * Callers read the properties after ShowDialog returns true.
 */
using System.Windows;
using System.Windows.Controls;
using AuthCodeDesk.Services;

namespace AuthCodeDesk;

/// <summary>
/// Dialog for global application options.
/// </summary>
public partial class OptionsWindow : Window
{
    /// <summary>
    /// Mode the vault had when the dialog opened; compared with SelectedMode to detect a change and
    /// to choose the hint text.
    /// </summary>
    private readonly VaultProtectionMode _currentMode;

    public bool MinimizeToTray { get; private set; }
    public bool RequireHelloAtStart => ProgramHelloCheckBox.IsChecked == true;
    public VaultProtectionMode SelectedMode { get; private set; }
    /// <summary>
    /// Staying in Password mode with both boxes empty yields false; switching mode or a stored new
    /// password yields true.
    /// </summary>
    public bool RequestsProtectionChange => SelectedMode != _currentMode || NewPassword.Length > 0;
    /// <summary>
    /// Assigned only by Apply_Click after the length and match checks pass, so it stays empty in
    /// Windows Hello mode.
    /// </summary>
    public string NewPassword { get; private set; } = string.Empty;

    public OptionsWindow(bool minimizeToTray, VaultProtectionMode currentMode, bool allowWindowsHello = true, bool requireHelloAtStart = false)
    {
        _currentMode = currentMode;

        InitializeComponent();
        DialogSizing.LimitToWorkingArea(this);
        MinimizeToTrayCheckBox.IsChecked = minimizeToTray;
        ProgramHelloCheckBox.IsChecked = requireHelloAtStart;
        PasswordModeRadio.IsChecked = currentMode == VaultProtectionMode.Password;
        HelloModeRadio.IsChecked = currentMode == VaultProtectionMode.WindowsHello;
        if (!allowWindowsHello)
        {
            HelloModeRadio.IsEnabled = false;
            HelloModeRadio.ToolTip = "Direkte Dropbox-Tresore müssen mit einem portablen Kennwort geschützt werden.";
        }
        UpdateProtectionFields();
    }

    private void ProtectionMode_Changed(object sender, RoutedEventArgs e)
    {
        // Change events can fire while InitializeComponent is still building the tree, before
        // PasswordFields exists; returning early avoids a null reference.
        if (PasswordFields is null)
        {
            return;
        }

        UpdateProtectionFields();
    }

    private void UpdateProtectionFields()
    {
        SelectedMode = HelloModeRadio.IsChecked == true
            ? VaultProtectionMode.WindowsHello
            : VaultProtectionMode.Password;
        PasswordFields.Visibility = SelectedMode == VaultProtectionMode.Password
            ? Visibility.Visible
            : Visibility.Collapsed;
        // One hint covers keeping the existing password, one covers re-encrypting when leaving
        // Windows Hello, and one covers binding to this account and computer.
        ProtectionHintText.Text = SelectedMode == VaultProtectionMode.Password
            ? _currentMode == VaultProtectionMode.Password
                ? "Felder leer lassen, um das bisherige Kennwort beizubehalten. Ein neues Kennwort muss mindestens 12 Zeichen haben."
                : "Der Tresor wird nach Bestätigung von Windows Hello mit dem neuen Kennwort verschlüsselt."
            : "Der Tresor wird an dieses Windows-Konto und diesen Computer gebunden. Vor der Umstellung erscheint Windows Hello.";
        // Clears any earlier validation error once the mode changes.
        StatusText.Text = string.Empty;
    }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        SelectedMode = HelloModeRadio.IsChecked == true
            ? VaultProtectionMode.WindowsHello
            : VaultProtectionMode.Password;
        MinimizeToTray = MinimizeToTrayCheckBox.IsChecked == true;
        // Leaving both boxes empty while already in Password mode keeps the old password;
        // switching to Password from Windows Hello always requires one.
        if (SelectedMode == VaultProtectionMode.Password &&
            (SelectedMode != _currentMode || NewPasswordBox.Password.Length > 0 || ConfirmPasswordBox.Password.Length > 0))
        {
            if (NewPasswordBox.Password.Length < 12)
            {
                StatusText.Text = "Das neue Tresorkennwort muss mindestens 12 Zeichen lang sein.";
                // Returning without setting DialogResult keeps the dialog open so the user can
                // correct the input.
                return;
            }

            if (NewPasswordBox.Password != ConfirmPasswordBox.Password)
            {
                StatusText.Text = "Die beiden neuen Kennwörter stimmen nicht überein.";
                return;
            }

            NewPassword = NewPasswordBox.Password;
        }

        // Cleared on every successful path so the password text does not stay in the controls.
        NewPasswordBox.Clear();
        ConfirmPasswordBox.Clear();
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
