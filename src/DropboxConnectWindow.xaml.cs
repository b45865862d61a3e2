/*
 * Connects a Dropbox account through a PKCE flow in which the user pastes a one-time code.
 * StartAuthorization_Click checks the app key, creates the flow, opens the authorization page and
 * unlocks the code entry. Connect_Click exchanges the code through DropboxCloudService, stores the
 * resulting connection and closes with a true result. When an existing connection is reauthorized,
 * the new one must have the same account and app key, and it is given the old Id before it is
 * stored.
 */
using AuthCodeDesk.Services;
using Dropbox.Api;
using System.Diagnostics;
using System.Windows;

namespace AuthCodeDesk;

public partial class DropboxConnectWindow
{
    /// <summary>
    /// The flow is set only after a successful start, and Connect_Click does nothing while it is
    /// null.
    /// </summary>
    private PKCEOAuthFlow? _flow;
    private readonly string? _connectionId;
    private readonly DropboxConnection? _existingConnection;

    public DropboxConnection? Connection { get; private set; }

    public DropboxConnectWindow(DropboxConnection? existingConnection = null)
    {
        InitializeComponent();
        _connectionId = existingConnection?.Id;
        _existingConnection = existingConnection;
        AppKeyBox.Text = existingConnection?.AppKey ?? string.Empty;
    }

    private void OpenConsole_Click(object sender, RoutedEventArgs e)
    {
        OpenBrowser("https://www.dropbox.com/developers/apps");
    }

    private void StartAuthorization_Click(object sender, RoutedEventArgs e)
    {
        var appKey = AppKeyBox.Text.Trim();
        // The key must have at least 8 characters, each a letter, a digit, '-' or '_'. For
        // example, "abc-123" fails on length.
        if (appKey.Length < 8 || appKey.Any(ch => !char.IsLetterOrDigit(ch) && ch != '-' && ch != '_'))
        {
            StatusText.Text = "Bitte den öffentlichen App key aus der Dropbox-App-Konsole eintragen.";
            return;
        }
        try
        {
            _flow = DropboxCloudService.CreateAuthorizationFlow();
            OpenBrowser(DropboxCloudService.CreateAuthorizationUri(_flow, appKey).ToString());
            // Locking the key box keeps the key used for the authorization URL from being edited
            // before the code is exchanged.
            AppKeyBox.IsEnabled = false;
            AuthorizationCodeBox.IsEnabled = true;
            ConnectButton.IsEnabled = true;
            AuthorizationCodeBox.Focus();
            StatusText.Text = "Nach der Dropbox-Freigabe den angezeigten Einmalcode hier einfügen.";
        }
        catch (Exception ex)
        {
            // Resetting the flow keeps Connect inert after a failed start.
            _flow = null;
            StatusText.Text = "Die Dropbox-Anmeldung konnte nicht geöffnet werden: " + ex.Message;
        }
    }

    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        if (_flow == null || string.IsNullOrWhiteSpace(AuthorizationCodeBox.Password))
        {
            return;
        }
        // Disabling the button stops a second submission while the exchange is awaited. It is
        // re-enabled only on failure.
        ConnectButton.IsEnabled = false;
        try
        {
            StatusText.Text = "Dropbox-Verbindung wird geprüft …";
            var connection = await DropboxCloudService.CompleteAuthorizationAsync(
                _flow,
                AppKeyBox.Text,
                AuthorizationCodeBox.Password);
            // A mismatched account or app key throws, and the catch below shows the message, so
            // the old connection is never replaced by another account's.
            if (_existingConnection != null &&
                (connection.AccountId != _existingConnection.AccountId ||
                 connection.AppKey != _existingConnection.AppKey))
            {
                throw new InvalidOperationException(
                    "Bitte dieselbe Dropbox-App und dasselbe Konto wie bisher autorisieren. " +
                    "Die vorhandene Verbindung wird nicht durch ein anderes Konto ersetzt.");
            }
            if (!string.IsNullOrWhiteSpace(_connectionId))
            {
                connection.Id = _connectionId;
            }
            // The pasted code is cleared on every exit path, including failure and cancel.
            AuthorizationCodeBox.Clear();
            // The connection is stored before Connection is published and the dialog closes.
            new DropboxConnectionStore(null).Upsert(connection);
            Connection = connection;
            DialogResult = true;
        }
        catch (Exception ex)
        {
            AuthorizationCodeBox.Clear();
            StatusText.Text = DropboxErrors.Describe(ex);
            ConnectButton.IsEnabled = true;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        AuthorizationCodeBox.Clear();
        DialogResult = false;
    }

    private static void OpenBrowser(string url)
    {
        // UseShellExecute makes the URL open with its registered handler instead of being started
        // as a program.
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }
}
