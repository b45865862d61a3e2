/*
 * Main window that shows the entries and passwords of the open vault, filtered by the selected
 * group, and refreshes the codes every second. It holds the current vault data, its session and
 * its catalog descriptor, and OpenVault swaps all three when another vault is opened. Every change
 * is written through SaveVault, which saves through the session and, for Dropbox vaults, pushes
 * the file to Dropbox. The Dropbox menu connects an account, opens, creates, uploads or downloads
 * vaults and records them in the catalog. Closing the window stops the timer and disposes the tray
 * icon and the session.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using AuthCodeDesk.Models;
using AuthCodeDesk.Services;
using Microsoft.Win32;

namespace AuthCodeDesk;

/// <summary>
/// Shows the open vault and opens every dialog; owns the session and disposes it when closed.
/// </summary>
public partial class MainWindow : Window
{
    private const string VaultFilter = "AuthCodeDesk-Tresor (*.vault)|*.vault";
    private readonly VaultCatalogStore _catalogStore;
    private readonly VaultCatalogData _catalog;
    private readonly ProgramPreferencesStore _preferencesStore;
    private readonly ProgramPreferences _preferences;
    /// <summary>
    /// Each tick asks every entry to recompute its code, so codes roll over within a second of
    /// their period.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Visible only while the window is hidden after minimizing to the tray.
    /// </summary>
    private readonly System.Windows.Forms.NotifyIcon _trayIcon = new()
    {
        Icon = System.Drawing.SystemIcons.Shield,
        Text = "AuthCodeDesk"
    };
    /// <summary>
    /// These three are replaced together in OpenVault and must describe the same vault.
    /// </summary>
    private VaultData _vault;
    private PortableVaultSession _session;
    private VaultDescriptor _descriptor;

    public MainWindow(VaultData vault, PortableVaultSession session, VaultCatalogStore catalogStore, VaultCatalogData catalog,
        VaultDescriptor descriptor, ProgramPreferencesStore preferencesStore, ProgramPreferences preferences)
    {
        InitializeComponent();
        (_vault, _session, _descriptor) = (vault, session, descriptor);
        (_catalogStore, _catalog, _preferencesStore, _preferences) = (catalogStore, catalog, preferencesStore, preferences);
        // ShowVault runs before the tab handler is attached, so selecting the stored tab during
        // construction does not count as a change and triggers no save.
        ShowVault();
        AreaTabs.SelectionChanged += AreaTabs_SelectionChanged;
        _timer.Tick += (_, _) => _vault.Entries.ForEach(entry => entry.RefreshCode());
        _timer.Start();
        // Clicking the tray icon hides it again and brings the window back in its normal state.
        _trayIcon.Click += (_, _) =>
        {
            _trayIcon.Visible = false;
            Show();
            WindowState = WindowState.Normal;
            Activate();
        };
        // Disposing the tray icon removes it from the notification area; the session is disposed
        // last.
        Closed += (_, _) =>
        {
            _timer.Stop();
            _trayIcon.Dispose();
            _session.Dispose();
        };
    }

    /// <summary>
    /// With manual false, a missing feed, an up-to-date version and any failure all pass silently;
    /// only an available update is announced.
    /// </summary>
    public async void CheckForUpdatesAsync(bool manual)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(_preferences.UpdateFeedUrl))
            {
                if (manual)
                {
                    MessageBox.Show(this, "Es ist keine Update-Quelle eingerichtet.", "Updates");
                }
                return;
            }
            using var http = new HttpClient();
            // Compares the feed against this assembly's version; a null result means no newer
            // version.
            var update = await UpdateService.CheckAsync(http, _preferences.UpdateFeedUrl, typeof(App).Assembly.GetName().Version!);
            if (update != null)
            {
                if (MessageBox.Show(this, $"Version {update.Version} ist verfügbar. Download-Seite öffnen?", "Update verfügbar",
                        MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                {
                    Process.Start(new ProcessStartInfo(update.Url) { UseShellExecute = true });
                }
            }
            else if (manual)
            {
                MessageBox.Show(this, "AuthCodeDesk ist auf dem neuesten Stand.", "Updates");
            }
        }
        catch (Exception ex)
        {
            if (manual)
            {
                MessageBox.Show(this, "Die Update-Prüfung ist fehlgeschlagen: " + ex.Message, "Updates",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }

    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);
        // The tray behaviour is a per-vault setting, so it follows the vault that is open.
        if (WindowState == WindowState.Minimized && _vault.MinimizeToTray)
        {
            Hide();
            _trayIcon.Visible = true;
        }
    }

    /// <summary>
    /// The default empty id selects the synthetic "all entries" item.
    /// </summary>
    private void ShowVault(string groupId = "")
    {
        Title = "AuthCodeDesk – " + _descriptor.Name;
        // The password tab is chosen only when LastArea equals that tab's header text; any other
        // value shows the codes tab.
        AreaTabs.SelectedIndex = _vault.LastArea == "Kennwörter" ? 1 : 0;
        // The pseudo-group with an empty id stands for no filter.
        var groups = new List<GroupChoice> { new() { Id = string.Empty, Name = "Alle Einträge", FullName = "Alle Einträge", IsSystem = true } };
        groups.AddRange(GroupHierarchy.Flatten(_vault.Groups));
        GroupList.ItemsSource = groups;
        GroupList.SelectedValue = groupId;
        ShowEntries();
    }

    /// <summary>
    /// No selection yields the empty id and so the unfiltered lists.
    /// </summary>
    private string SelectedGroupId => GroupList.SelectedValue as string ?? string.Empty;

    private void ShowEntries()
    {
        var groupId = SelectedGroupId;
        // Matches only entries whose GroupId equals the selected id; entries of child groups are
        // not shown under their parent. The lists are snapshots and must be rebuilt after changes.
        CodeList.ItemsSource = _vault.Entries.Where(entry => groupId.Length == 0 || entry.GroupId == groupId).ToList();
        PasswordList.ItemsSource = _vault.Passwords.Where(entry => groupId.Length == 0 || entry.GroupId == groupId).ToList();
    }

    private void GroupList_SelectionChanged(object sender, SelectionChangedEventArgs e) => ShowEntries();

    private void AreaTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes of the lists inside the tabs bubble up here too.
        var area = (string)((TabItem)AreaTabs.SelectedItem).Header;
        // Saves only when the tab control itself changed and the header differs from the stored
        // area.
        if (e.OriginalSource != AreaTabs || area == _vault.LastArea)
        {
            return;
        }
        _vault.LastArea = area;
        SaveVault();
    }

    /// <summary>
    /// async void, so callers continue before the Dropbox push ends; a failure of either the local
    /// save or the push is reported in a message box.
    /// </summary>
    private async void SaveVault()
    {
        try
        {
            _session.Save(_vault);
            if (_descriptor.IsDropboxApi)
            {
                await DropboxCloudCoordinator.PushAsync(_descriptor, _catalog, _catalogStore);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Der Tresor konnte nicht gespeichert oder zu Dropbox übertragen werden.\n\n" + DropboxErrors.Describe(ex),
                "Speichern", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// A null result means the unlock or creation produced no vault, and the current vault stays
    /// open.
    /// </summary>
    private void OpenVault((VaultData Vault, PortableVaultSession Session)? opened, VaultDescriptor descriptor)
    {
        if (opened is null)
        {
            return;
        }
        // The old session is disposed before the new one is adopted.
        _session.Dispose();
        (_vault, _session) = opened.Value;
        _descriptor = descriptor;
        // VaultDescriptor does not override Equals, so this is a reference check; LocalDescriptor
        // returns the catalog's own instance for a known path, which keeps known vaults from being
        // added twice.
        if (!_catalog.Vaults.Contains(descriptor))
        {
            _catalog.Vaults.Add(descriptor);
        }
        _catalog.LastVaultId = descriptor.Id;
        // The catalog remembers the opened vault as the last one.
        _catalogStore.Save(_catalog);
        ShowVault();
    }

    /// <summary>
    /// Dropbox descriptors are skipped because their Path is a local copy; an unknown path gets a
    /// new descriptor named by its file name, e.g. Work.vault becomes Work.
    /// </summary>
    private VaultDescriptor LocalDescriptor(string path) =>
        _catalog.Vaults.FirstOrDefault(v => !v.IsDropboxApi && App.PathsEqual(v.Path, path))
        ?? new VaultDescriptor { Name = Path.GetFileNameWithoutExtension(path), Path = path };

    private void NewVault_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog { Filter = VaultFilter, InitialDirectory = PortableVaultSession.DataFolder, FileName = "Tresor.vault" };
        if (dialog.ShowDialog(this) == true)
        {
            RunShowingErrors(() => OpenVault(App.CreateNewVault(dialog.FileName, this), LocalDescriptor(dialog.FileName)));
        }
    }

    private void OpenVault_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = VaultFilter, InitialDirectory = PortableVaultSession.DataFolder };
        if (dialog.ShowDialog(this) == true)
        {
            RunShowingErrors(() => OpenVault(App.UnlockExistingVault(dialog.FileName, this), LocalDescriptor(dialog.FileName)));
        }
    }

    /// <summary>
    /// Any exception from the action is shown as a message instead of propagating.
    /// </summary>
    private void RunShowingErrors(Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Tresor", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void ScanQrCode_Click(object sender, RoutedEventArgs e)
    {
        // Captured once, so everything imported during this scan lands in the group selected when
        // scanning began.
        var groupId = SelectedGroupId;
        var camera = new CameraWindow(text =>
        {
            // Comparing entry counts before and after import decides whether to save and refresh.
            var count = _vault.Entries.Count;
            var outcome = QrImportService.Import(text, _vault, groupId);
            if (_vault.Entries.Count > count)
            {
                SaveVault();
                ShowEntries();
            }
            StatusText.Text = outcome.Message;
            // The outcome goes back to the camera window, which uses it to track batch progress.
            return outcome;
        }, (_, _) => { }, error => StatusText.Text = error) { Owner = this };
        camera.ShowDialog();
    }

    private void NewGroup_Click(object sender, RoutedEventArgs e) => EditGroup(null);

    private void EditGroup_Click(object sender, RoutedEventArgs e)
    {
        // The "all entries" item has an empty id and matches no group, so it cannot be edited.
        var group = _vault.Groups.FirstOrDefault(g => g.Id == SelectedGroupId);
        if (group == null)
        {
            StatusText.Text = "Bitte zuerst links eine Gruppe auswählen.";
            return;
        }
        EditGroup(group);
    }

    /// <summary>
    /// A null group means a new group, which is created and added only after the dialog is
    /// confirmed.
    /// </summary>
    private void EditGroup(CustomerGroup? group)
    {
        var dialog = new CustomerGroupDialog(_vault.Groups, group, SelectedGroupId) { Owner = this };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        if (group == null)
        {
            group = new CustomerGroup();
            _vault.Groups.Add(group);
        }
        group.Name = dialog.GroupName;
        group.ParentId = dialog.ParentId;
        SaveVault();
        // Rebuilds the group list and selects the edited group.
        ShowVault(group.Id);
    }

    private async void Options_Click(object sender, RoutedEventArgs e)
    {
        // The last flag tells the dialog whether the vault is local rather than in Dropbox.
        var dialog = new OptionsWindow(_vault.MinimizeToTray, _session.ProtectionMode, !_descriptor.IsDropboxApi, _preferences.RequireHelloAtStart)
        {
            Owner = this
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        // Program preferences and the tray setting are applied even when a protection change is
        // refused.
        _preferences.RequireHelloAtStart = dialog.RequireHelloAtStart;
        _preferencesStore.Save(_preferences);
        _vault.MinimizeToTray = dialog.MinimizeToTray;
        if (dialog.RequestsProtectionChange)
        {
            // Verification is needed when switching to or away from Windows Hello; otherwise hello
            // stays null.
            var hello = dialog.SelectedMode == VaultProtectionMode.WindowsHello || _session.ProtectionMode == VaultProtectionMode.WindowsHello
                ? await WindowsHelloService.VerifyAsync("Tresorschutz ändern")
                : null;
            // True only when a verification ran and failed; a null result lets the change proceed.
            if (hello?.Success == false)
            {
                MessageBox.Show(this, hello.Message + "\nDer Tresorschutz wurde nicht geändert.", "Optionen",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                _session.ChangeProtection(dialog.SelectedMode, dialog.NewPassword);
            }
        }
        // Saved in every confirmed case, so the new tray setting and any new protection are
        // written.
        SaveVault();
    }

    private void CheckForUpdates_Click(object sender, RoutedEventArgs e) => CheckForUpdatesAsync(manual: true);

    private void ConnectDropbox_Click(object sender, RoutedEventArgs e)
    {
        if (ConnectDropbox() is { } connection)
        {
            StatusText.Text = "Mit Dropbox verbunden: " + connection.AccountName;
        }
    }

    private DropboxConnection? ConnectDropbox()
    {
        // The dialog is prefilled with the first stored connection, if any.
        var dialog = new DropboxConnectWindow(new DropboxConnectionStore(null).Load().FirstOrDefault()) { Owner = this };
        return dialog.ShowDialog() == true ? dialog.Connection : null;
    }

    private async void DropboxVault_Click(object sender, RoutedEventArgs e)
    {
        // The Tag carries the name of a DropboxVaultChoice value.
        var item = (MenuItem)sender;
        var choice = Enum.Parse<DropboxVaultChoice>((string)item.Tag);
        try
        {
            // Uploading requires a password-protected vault.
            if (choice == DropboxVaultChoice.UploadCurrent && _session.ProtectionMode != VaultProtectionMode.Password)
            {
                StatusText.Text = "Nur ein mit Kennwort geschützter Tresor kann zu Dropbox übertragen werden.";
                return;
            }
            // The first stored connection is used; without one the user is asked to connect.
            var connection = new DropboxConnectionStore(null).Load().FirstOrDefault() ?? ConnectDropbox();
            if (connection == null)
            {
                return;
            }
            // The menu header without its trailing ellipsis becomes the dialog title; uploading
            // proposes the current vault's name.
            var nameDialog = new GroupDialog(((string)item.Header).TrimEnd('…'),
                choice == DropboxVaultChoice.UploadCurrent ? _descriptor.Name : "Tresor", "Name des Tresors in Dropbox") { Owner = this };
            if (nameDialog.ShowDialog() != true)
            {
                return;
            }
            var client = new DropboxCloudService(connection);
            // Vaults live at the Dropbox root, e.g. the name Work gives /Work.vault.
            var remotePath = "/" + nameDialog.GroupName + ".vault";
            // An existing catalog entry for the same connection and remote path is reused;
            // otherwise a new descriptor keeps its local copy in a Dropbox subfolder of the data
            // folder.
            var descriptor = _catalog.Vaults.FirstOrDefault(v => v.IsDropboxApi && v.ConnectionId == connection.Id && v.RemotePath == remotePath)
                ?? new VaultDescriptor
                {
                    Name = nameDialog.GroupName,
                    Path = Path.Combine(PortableVaultSession.DataFolder, "Dropbox", nameDialog.GroupName + ".vault"),
                    StorageKind = VaultStorageKind.DropboxApi,
                    ConnectionId = connection.Id,
                    RemotePath = remotePath
                };
            switch (choice)
            {
                case DropboxVaultChoice.OpenExisting:
                    // The local copy is synchronised with Dropbox before it is unlocked.
                    await DropboxCloudCoordinator.PrepareForOpenAsync(descriptor, _catalog, _catalogStore);
                    OpenVault(App.UnlockExistingVault(descriptor.Path, this), descriptor);
                    break;
                case DropboxVaultChoice.CreateNew:
                    // An existing local copy may belong to a Dropbox vault of that name; it is not replaced.
                    if (File.Exists(descriptor.Path))
                    {
                        throw new IOException("Ein Tresor mit diesem Namen ist bereits vorhanden:\n" + descriptor.Path);
                    }
                    // Created with password protection only, like every vault that may be
                    // uploaded.
                    var created = App.CreateNewVault(descriptor.Path, this, allowWindowsHello: false);
                    if (created != null)
                    {
                        try
                        {
                            // Add mode does not overwrite an existing Dropbox file of that name.
                            descriptor.Revision = (await client.UploadNewAsync(descriptor.Path, remotePath)).Revision;
                        }
                        catch
                        {
                            // Without its Dropbox file the new vault is dropped, so that a retry may create it again.
                            created.Value.Session.Dispose();
                            File.Delete(descriptor.Path);
                            throw;
                        }
                        // The hash recorded right after the upload lets the next opening see the
                        // local file as unchanged.
                        descriptor.LocalHash = DropboxCloudCoordinator.Hash(descriptor.Path);
                        OpenVault(created, descriptor);
                    }
                    break;
                case DropboxVaultChoice.UploadCurrent:
                    // The current descriptor becomes a Dropbox vault in place, keeping its local
                    // file as the synced copy; later saves push through SaveVault.
                    var upload = await client.UploadNewAsync(_session.Path, remotePath);
                    _descriptor.StorageKind = VaultStorageKind.DropboxApi;
                    (_descriptor.ConnectionId, _descriptor.RemotePath, _descriptor.Revision) = (connection.Id, remotePath, upload.Revision);
                    _descriptor.LocalHash = DropboxCloudCoordinator.Hash(_session.Path);
                    _catalogStore.Save(_catalog);
                    StatusText.Text = "Der Tresor liegt jetzt in Dropbox: " + remotePath;
                    break;
                case DropboxVaultChoice.Download:
                    // The download lands in the data folder itself and is opened as a plain local
                    // vault with no link to Dropbox; an existing file of that name is not
                    // overwritten.
                    var localCopy = Path.Combine(PortableVaultSession.DataFolder, nameDialog.GroupName + ".vault");
                    await client.DownloadAsync(remotePath, localCopy, overwrite: false);
                    OpenVault(App.UnlockExistingVault(localCopy, this), LocalDescriptor(localCopy));
                    break;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, DropboxErrors.Describe(ex), "Dropbox", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
