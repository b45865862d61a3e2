/*
 * Self-checks for the command line: Run checks code generation and the vault file round trip, and
 * RunUiAsync opens every window off-screen. Both work in a fresh temporary folder that is deleted
 * afterwards and report failure of any kind as false.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using AuthCodeDesk.Models;
using AuthCodeDesk.Services;

namespace AuthCodeDesk;

/// <summary>
/// Checks behind --self-test and --ui-self-test; each returns false on the first failed check.
/// </summary>
internal static class SelfTests
{
    private const string Password = "Selbsttest-Kennwort";

    /// <summary>
    /// Returns true only from the catch that expects the wrong-password failure; every other path
    /// returns false.
    /// </summary>
    public static bool Run()
    {
        var folder = Directory.CreateTempSubdirectory("AuthCodeDesk-SelfTest-").FullName;
        var path = Path.Combine(folder, "selftest.vault");
        try
        {
            // RFC 6238, appendix B: SHA-1 at 59 seconds.
            if (TotpService.Generate(Encoding.ASCII.GetBytes("12345678901234567890"), "SHA1", 8, DateTimeOffset.FromUnixTimeSeconds(59)) != "94287082")
            {
                return false;
            }
            // Each session is disposed before the file is opened again.
            using (var session = PortableVaultSession.CreateWithPassword(path, Password))
            {
                session.Save(new VaultData { Entries = [new OtpEntry { Id = "selftest", SecretBase64 = "AAAA" }] });
            }
            // The file header alone must report password protection.
            if (PortableVaultSession.ReadFileInfo(path).ProtectionMode != VaultProtectionMode.Password)
            {
                return false;
            }
            using (var session = PortableVaultSession.OpenWithPassword(path, Password))
            {
                if (session.Load().Entries.SingleOrDefault()?.Id != "selftest")
                {
                    return false;
                }
            }
            try
            {
                // Loading with a wrong password must throw CryptographicException; getting past
                // Load means the check failed.
                using var wrong = PortableVaultSession.OpenWithPassword(path, Password + "!");
                wrong.Load();
                return false;
            }
            catch (CryptographicException)
            {
                return true;
            }
        }
        catch (Exception)
        {
            return false;
        }
        finally
        {
            // Runs after either return, so the folder goes away on success and on failure.
            Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// Opens each window once off-screen, checks that it loaded and closes it.
    /// </summary>
    public static async Task<bool> RunUiAsync()
    {
        var folder = Directory.CreateTempSubdirectory("AuthCodeDesk-UiSelfTest-").FullName;
        try
        {
            var catalogStore = new VaultCatalogStore(Path.Combine(folder, "vaults.json"));
            var catalog = catalogStore.Load();
            // MainWindow takes ownership of this session and disposes it when closed.
            var session = PortableVaultSession.CreateWithPassword(Path.Combine(folder, "ui.vault"), Password);
            Window[] windows =
            [
                new VaultUnlockWindow(VaultProtectionMode.Password),
                new VaultSetupWindow(0, 0, false, true),
                new GroupDialog("Gruppe", "Name", "Name"),
                new CustomerGroupDialog([]),
                new OptionsWindow(false, VaultProtectionMode.Password),
                new DropboxConnectWindow(),
                new MainWindow(new VaultData(), session, catalogStore, catalog, catalog.Vaults[0],
                    new ProgramPreferencesStore(Path.Combine(folder, "preferences.json")), new ProgramPreferences())
            ];
            foreach (var window in windows)
            {
                window.ShowInTaskbar = false;
                window.WindowStartupLocation = WindowStartupLocation.Manual;
                // Far off-screen, so the windows do not flash up during the check.
                window.Left = -10000;
                window.Top = -10000;
                window.Show();
                // Gives each window time to finish loading before IsLoaded is read.
                await Task.Delay(200);
                var loaded = window.IsLoaded;
                window.Close();
                if (!loaded)
                {
                    // Returns on the first window that did not load; later windows are not shown.
                    return false;
                }
            }
            return true;
        }
        catch (Exception)
        {
            return false;
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
