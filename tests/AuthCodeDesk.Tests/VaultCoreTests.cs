/*
 * Runs the built-in self-test suites and checks how OTP codes are displayed and how the vault
 * catalog applies its default and fallback rules. Each instance works in its own temporary folder,
 * deleted in Dispose, so no catalog file exists until a test writes one.
 */
using System.Text;
using AuthCodeDesk.Models;
using AuthCodeDesk.Services;

namespace AuthCodeDesk.Tests;

public sealed class VaultCoreTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("AuthCodeDesk").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void SelfTestsPass() => Assert.True(SelfTests.Run());

    [Fact]
    public async Task UpdateAndPreferencesSelfTestsPass() => Assert.True(await UpdateAndPreferencesTests.RunAsync());

    [Fact]
    public void AuthcodeShowsSixDigitsSplitAndEightWhole()
    {
        var secret = Convert.ToBase64String(Encoding.ASCII.GetBytes("12345678901234567890"));
        var six = new OtpEntry { SecretBase64 = secret, Algorithm = "SHA1", Digits = 6 };
        var eight = new OtpEntry { SecretBase64 = secret, Algorithm = "SHA256", Digits = 8 };

        // Six-digit codes are shown as two groups of three and eight-digit codes in one piece. The
        // remaining time must lie within a 30-second window.
        Assert.Matches(@"^\d{3} \d{3}$", six.DisplayCode);
        Assert.Matches(@"^\d{8}$", eight.DisplayCode);
        Assert.InRange(six.RemainingSeconds, 1, 30);
    }

    [Fact]
    public void CatalogHoldsDefaultVaultAndFallsBackToAnExistingLocalVault()
    {
        var store = new VaultCatalogStore(Path.Combine(_folder, "vaults.json"));
        // With no catalog file yet, Load yields a catalog holding only the default vault.
        var catalog = store.Load();
        Assert.Equal(PortableVaultSession.DefaultVaultPath, Assert.Single(catalog.Vaults).Path);

        var existing = Path.Combine(_folder, "local.vault");
        File.WriteAllText(existing, "{}");
        catalog.Vaults =
        [
            new VaultDescriptor { Path = Path.Combine(_folder, "missing.vault") },
            new VaultDescriptor { Path = existing, StorageKind = VaultStorageKind.DropboxApi },
            new VaultDescriptor { Path = existing }
        ];
        // The missing file and the Dropbox-backed entry are skipped. The third descriptor, the
        // first plain local one whose file exists, must be returned as that same instance.
        Assert.Same(catalog.Vaults[2], store.GetLocalFallback(catalog));
    }

    [Fact]
    public void FallbackAddsTheDefaultVaultWhenNoLocalVaultExists()
    {
        var catalog = new VaultCatalogData { Vaults = [new VaultDescriptor { Path = Path.Combine(_folder, "missing.vault") }] };

        var fallback = new VaultCatalogStore(Path.Combine(_folder, "vaults.json")).GetLocalFallback(catalog);

        // When no usable local vault exists, the default vault is returned and also added to the
        // catalog passed in.
        Assert.Equal(PortableVaultSession.DefaultVaultPath, fallback.Path);
        Assert.Contains(fallback, catalog.Vaults);
    }
}
