/*
 * Starts the WPF application and either runs a self-test mode or opens a vault of entries and
 * passwords for an interactive session. The normal path takes a per-user named mutex and checks
 * start protection from the saved preferences. It then picks the last-used vault from the catalog
 * and synchronizes it first when it is Dropbox-backed, falling back to a local vault when sync
 * fails or the file is missing. It unlocks the existing file or creates a new one, records the
 * choice in the catalog and hands the vault and session to the main window. Because shutdown is
 * explicit, each exit path calls Shutdown itself.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using AuthCodeDesk.Models;
using AuthCodeDesk.Services;

namespace AuthCodeDesk;

public partial class App : Application
{
    /// <summary>
    /// Held for the application's lifetime so that a second launch by the same user finds the mutex
    /// already created; OnExit releases it.
    /// </summary>
    private Mutex? _singleInstance;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Keep the lifetime independent of the main window state.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        // Self-test switches are checked before the mutex is taken and before any vault is
        // touched. The first matching switch wins: with both --self-test and --camera-self-test,
        // only --self-test runs.
        if (e.Args.Any(a => string.Equals(a, "--update-self-test", StringComparison.OrdinalIgnoreCase)))
        {
            // Running the async tests through Task.Run keeps GetResult from blocking on
            // continuations that need the UI dispatcher. The exit code is 0 on pass and 1 on
            // failure.
            Shutdown(Task.Run(UpdateAndPreferencesTests.RunAsync).GetAwaiter().GetResult() ? 0 : 1);
            return;
        }

        if (e.Args.Any(a => string.Equals(a, "--self-test", StringComparison.OrdinalIgnoreCase)))
        {
            Shutdown(SelfTests.Run() ? 0 : 1);
            return;
        }
        if (e.Args.Any(a => string.Equals(a, "--dialog-layout-self-test", StringComparison.OrdinalIgnoreCase)))
        {
            Shutdown(DialogLayoutTests.Run() ? 0 : 1);
            return;
        }

        if (e.Args.Any(a => string.Equals(a, "--camera-self-test", StringComparison.OrdinalIgnoreCase)))
        {
            // The camera and UI tests return without shutting down; each calls Shutdown later,
            // when its asynchronous work ends.
            StartCameraSelfTest();
            return;
        }
        if (e.Args.Any(a => string.Equals(a, "--ui-self-test", StringComparison.OrdinalIgnoreCase)))
        {
            StartUiSelfTest();
            return;
        }

        // The mutex name is keyed by the user's SID, or by the user name when no SID is available.
        // The Local\ prefix scopes it to the current logon session.
        string identity = WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName;
        // The mutex is requested as initially owned; first is false when another instance already
        // created it.
        _singleInstance = new Mutex(true, @"Local\CYRINO.SafePass." + identity, out bool first);
        if (!first)
        {
            MessageBox.Show("CYRINO SafePass ist bereits geöffnet.",
                            "CYRINO SafePass", MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return;
        }

        // Declared outside the try so that the catch can dispose a session opened before a later
        // failure.
        PortableVaultSession? session = null;
        try
        {
            var preferencesStore = new ProgramPreferencesStore();
            ProgramPreferences preferences = preferencesStore.Load();
            // MayOpen receives a callback that shows a Windows Hello unlock dialog. A false result
            // exits before any catalog or vault file is read.
            if (!ProgramStartProtection.MayOpen(preferences,
                () => new VaultUnlockWindow(VaultProtectionMode.WindowsHello, allowWindowsHello: true).ShowDialog() == true))
            {
                Shutdown();
                return;
            }

            var catalogStore = new VaultCatalogStore();
            VaultCatalogData catalog = catalogStore.Load();
            VaultDescriptor descriptor = ResolveInitialVault(catalog);

            if (descriptor.IsDropboxApi)
            {
                try
                {
                    // Runs through Task.Run for the same dispatcher reason; the coordinator
                    // receives the catalog and its store alongside the descriptor.
                    DropboxSyncOutcome opening = Task.Run(() =>
                        DropboxCloudCoordinator.PrepareForOpenAsync(descriptor, catalog, catalogStore))
                        .GetAwaiter()
                        .GetResult();

                    if (opening.CreatedConflictCopy)
                    {
                        MessageBox.Show(
                            "Sowohl die lokale als auch die Dropbox-Fassung wurden geändert. SafePass hat den lokalen Stand als separate Konfliktkopie in Dropbox erhalten.",
                            "Dropbox-Konfliktkopie angelegt",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(
                        "Der zuletzt verwendete Dropbox-Tresor konnte nicht sicher synchronisiert werden. Er wurde nicht überschrieben. " +
                        "SafePass bietet stattdessen einen lokalen Tresor an.\n\n" + DropboxErrors.Describe(ex),
                        "Dropbox nicht erreichbar",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    // On any sync error the Dropbox vault is left alone and the local fallback
                    // replaces the descriptor, so the file checks below apply to the fallback.
                    descriptor = catalogStore.GetLocalFallback(catalog);
                }
            }

            // A missing file is accepted only at the default vault path, which is then created
            // below. Any other missing path, such as one on a removed drive, switches to the
            // fallback.
            if (!File.Exists(descriptor.Path) && !PathsEqual(descriptor.Path, PortableVaultSession.DefaultVaultPath))
            {
                MessageBox.Show($"Der zuletzt verwendete Tresor wurde nicht gefunden:\n{descriptor.Path}\n\nSafePass bietet deshalb einen verfügbaren lokalen Tresor an.",
                    "Tresor nicht gefunden", MessageBoxButton.OK, MessageBoxImage.Warning);
                descriptor = catalogStore.GetLocalFallback(catalog);
            }

            // If the chosen path still has no file, a new vault is created, with an import of the
            // older DPAPI store when one exists.
            var opened = File.Exists(descriptor.Path)
                ? UnlockExistingVault(descriptor.Path)
                : CreatePortableVault(descriptor.Path, importsLegacyVault: true);

            // Null means the user cancelled the unlock or setup dialog.
            if (opened is null)
            {
                Shutdown();
                return;
            }

            (VaultData vault, session) = opened.Value;
            // Saved only after a successful open, so the next start resolves to this vault.
            catalog.LastVaultId = descriptor.Id;
            catalogStore.Save(catalog);

            var window = new MainWindow(vault, session, catalogStore, catalog, descriptor, preferencesStore, preferences);
            // The window now owns the session. Clearing the local keeps the catch from disposing a
            // session the window is using if a later step throws.
            session = null;
            MainWindow = window;
            window.Closed += (_, _) => Shutdown();
            window.Show();
            // Not awaited, so the update check continues after the window is shown.
            window.CheckForUpdatesAsync(manual: false);
        }
        catch (Exception ex)
        {
            session?.Dispose();
            MessageBox.Show("Der portable Tresor konnte nicht geöffnet oder eingerichtet werden. Er wurde nicht verändert.\n\n" + ex.Message,
                            "Tresor nicht verfügbar", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
        }
    }

    /// <summary>
    /// Isolated startup diagnostic: no vault files, no message boxes, no persisted settings.
    /// A successful real-device frame writes a stable result to a temporary log and exits.
    /// </summary>
    private void StartCameraSelfTest()
    {
        // Fixed temp path; each run overwrites the previous result.
        string logPath = Path.Combine(Path.GetTempPath(), "CYRINO.SafePass-camera-selftest.log");
        // Flag used with Interlocked.Exchange so that the success, error and timeout paths can
        // finish the test only once.
        int finished = 0;
        CameraWindow? window = null;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        // Only the first caller proceeds. It stops the timer, writes the log, closes the window if
        // it loaded and exits with the given code.
        void Finish(int exitCode, string message)
        {
            if (Interlocked.Exchange(ref finished, 1) != 0) return;
            timer.Stop();
            File.WriteAllText(logPath, message);
            if (window?.IsLoaded == true) window.Close();
            Shutdown(exitCode);
        }

        // The import callback returns a fixed outcome. A frame of 1280x720 logs
        // "CAMERA_OK=1280x720" and exits 0, while an error logs its text and exits 1. Both go
        // through BeginInvoke so that Finish runs on the dispatcher.
        window = new CameraWindow(_ => new QrImportOutcome("Diagnose", false, 1, 0, 0), (width, height) =>
            Dispatcher.BeginInvoke(() => Finish(0, $"CAMERA_OK={width}x{height}")),
            error => Dispatcher.BeginInvoke(() => Finish(1, error)))
        {
            // A borderless, fully transparent 1x1 window kept out of the taskbar opens the camera
            // without any visible UI.
            ShowInTaskbar = false,
            WindowStyle = WindowStyle.None,
            Opacity = 0,
            Width = 1,
            Height = 1
        };
        // If neither a frame nor an error arrives within 15 seconds, an empty log is written and
        // the exit code is 1.
        timer.Tick += (_, _) => Finish(1, "");
        timer.Start();
        window.Show();
    }

    /// <summary>
    /// Runs the UI self-tests and exits with their result.
    /// </summary>
    private async void StartUiSelfTest() => Shutdown(await SelfTests.RunUiAsync() ? 0 : 1);

    /// <summary>
    /// Uses the catalog's last-used id, else the first vault; this assumes the catalog holds at
    /// least one vault.
    /// </summary>
    private static VaultDescriptor ResolveInitialVault(VaultCatalogData catalog) =>
        catalog.Vaults.FirstOrDefault(vault => vault.Id == catalog.LastVaultId) ?? catalog.Vaults[0];

    /// <summary>
    /// Repeats the unlock dialog until the vault opens or the user cancels. A failed attempt's
    /// message is passed into the next dialog.
    /// </summary>
    internal static (VaultData Vault, PortableVaultSession Session)? UnlockExistingVault(string path, Window? owner = null)
    {
        // The file header is read once; its protection mode selects both the dialog and the open
        // method.
        VaultFileInfo info = PortableVaultSession.ReadFileInfo(path);
        string? error = null;
        while (true)
        {
            var unlock = new VaultUnlockWindow(info.ProtectionMode, error);
            if (owner is not null) unlock.Owner = owner;
            if (unlock.ShowDialog() != true) return null;

            PortableVaultSession? session = null;
            try
            {
                session = info.ProtectionMode == VaultProtectionMode.Password
                    ? PortableVaultSession.OpenWithPassword(path, unlock.VaultPassword)
                    : PortableVaultSession.OpenWithWindowsHello(path);
                return (session.Load(), session);
            }
            catch (CryptographicException)
            {
                // A wrong password or an altered file surfaces as CryptographicException; the
                // partial session is disposed and the loop asks again. Other exception types
                // propagate to the caller.
                session?.Dispose();
                error = info.ProtectionMode == VaultProtectionMode.Password
                    ? "Das Tresorkennwort ist falsch oder die Datei wurde verändert."
                    : "Der Tresor gehört zu einem anderen Windows-Konto/Computer oder wurde verändert.";
            }
        }
    }

    /// <summary>
    /// New vaults created through this entry point never import the older store.
    /// </summary>
    internal static (VaultData Vault, PortableVaultSession Session)? CreateNewVault(string path, Window? owner = null, bool allowWindowsHello = true) =>
        CreatePortableVault(path, owner, false, allowWindowsHello);

    private static (VaultData Vault, PortableVaultSession Session)? CreatePortableVault(
        string path, Window? owner = null, bool importsLegacyVault = false, bool allowWindowsHello = true)
    {
        VaultData vault;
        // The import happens only when it is requested and the default legacy store exists.
        bool firstLegacyImport = importsLegacyVault && DpapiVaultStore.DefaultVaultExists;
        if (firstLegacyImport)
        {
            try
            {
                vault = new DpapiVaultStore().Load();
            }
            catch (Exception ex)
            {
                // Aborts creation rather than writing an empty vault where existing data could not
                // be read.
                throw new InvalidOperationException("Der vorhandene bisherige Tresor konnte nicht gelesen werden. Es wird kein leerer Tresor darübergelegt.", ex);
            }
        }
        else
        {
            vault = new VaultData();
        }
        // Null collections, for example from imported data, are replaced before their counts are
        // shown in the setup dialog.
        vault.Groups ??= [];
        vault.Entries ??= [];
        vault.Passwords ??= [];

        var mode = new VaultSetupWindow(vault.Entries.Count, vault.Passwords.Count, firstLegacyImport, allowWindowsHello);
        if (owner is not null) mode.Owner = owner;
        if (mode.ShowDialog() != true) return null;

        PortableVaultSession? session = null;
        try
        {
            session = mode.SelectedMode == VaultProtectionMode.Password
                ? PortableVaultSession.CreateWithPassword(path, mode.VaultPassword)
                : PortableVaultSession.CreateWithWindowsHello(path);
            // Raises the version to at least 4 and keeps anything higher: 2 becomes 4, while 5
            // stays 5.
            vault.Version = Math.Max(vault.Version, 4);
            session.Save(vault);
            return (vault, session);
        }
        catch
        {
            // Disposes a partially created session, then rethrows to the caller.
            session?.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Compares full paths case-insensitively, so a relative path and its absolute form count as
    /// equal.
    /// </summary>
    internal static bool PathsEqual(string left, string right) =>
        string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);

    protected override void OnExit(ExitEventArgs e)
    {
        // ReleaseMutex throws ApplicationException when this thread does not own the mutex, as in
        // an instance that found it already created.
        try { _singleInstance?.ReleaseMutex(); } catch (ApplicationException) { }
        _singleInstance?.Dispose();
        base.OnExit(e);
    }
}
