using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using AuthCodeDesk.Models;

namespace AuthCodeDesk.Services;

/// <summary>
/// The earlier vault: VaultData JSON protected with DPAPI for the current Windows account.
/// </summary>
public sealed class DpapiVaultStore
{
    private static string DefaultPath => Path.Combine(PortableVaultSession.DataFolder, "vault.dat");

    public static bool DefaultVaultExists => File.Exists(DefaultPath);

    public VaultData Load() => JsonSerializer.Deserialize<VaultData>(
        ProtectedData.Unprotect(File.ReadAllBytes(DefaultPath), null, DataProtectionScope.CurrentUser))!;
}
