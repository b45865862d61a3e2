/*
 * Opens, creates and saves one vault file: a plain JSON envelope (VaultFile) with the protection
 * data and the AES-GCM nonce, tag and ciphertext of the serialized VaultData. A session holds the
 * 32-byte key between calls; Load and Save each read or replace the whole file with it, and
 * ChangeProtection swaps key and header together for the next Save. Dispose wipes the key.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using AuthCodeDesk.Models;

namespace AuthCodeDesk.Services;

public sealed record VaultFileInfo(VaultProtectionMode ProtectionMode);

/// <summary>
/// One open vault file: a JSON envelope holding the protection data and the AES-256-GCM encrypted
/// VaultData. The key is derived from the password (PBKDF2-SHA256) or kept DPAPI-protected in the file.
/// </summary>
public sealed class PortableVaultSession : IDisposable
{
    /// <summary>
    /// Written into new password headers only; opening uses the count stored in the file, so a
    /// change here affects only vaults created or re-protected afterwards.
    /// </summary>
    private const int Iterations = 600_000;
    private VaultFile _header;
    private byte[] _key;

    private PortableVaultSession(string path, VaultFile header, byte[] key)
    {
        Path = path;
        _header = header;
        _key = key;
    }

    public static string DataFolder => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AuthCodeDesk");
    public static string DefaultVaultPath => System.IO.Path.Combine(DataFolder, "Tresor.vault");
    public string Path { get; }
    public VaultProtectionMode ProtectionMode => _header.Mode;

    public static VaultFileInfo ReadFileInfo(string path) => new(Read(path).Mode);

    public static PortableVaultSession OpenWithPassword(string path, string password)
    {
        var header = Read(path);
        // A wrong password is not noticed here; it just yields another key, and Load then fails
        // when AES-GCM authentication of the ciphertext does not match.
        return new(path, header, DeriveKey(password, header));
    }

    public static PortableVaultSession OpenWithWindowsHello(string path)
    {
        var header = Read(path);
        // The DPAPI blob opens only under the Windows user account that protected it.
        return new(path, header, Unprotect(header.ProtectedKey!));
    }

    public static PortableVaultSession CreateWithPassword(string path, string password) =>
        Create(path, VaultProtectionMode.Password, password);

    public static PortableVaultSession CreateWithWindowsHello(string path) =>
        Create(path, VaultProtectionMode.WindowsHello, string.Empty);

    private static PortableVaultSession Create(string path, VaultProtectionMode mode, string password)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path))!);
        // The session starts with an empty key that ChangeProtection zeroes and replaces at once;
        // nothing reaches the disk until the first Save.
        var session = new PortableVaultSession(path, new VaultFile(mode), []);
        session.ChangeProtection(mode, password);
        return session;
    }

    /// <summary>
    /// Replaces the key; the next Save writes the vault under the new protection.
    /// </summary>
    public void ChangeProtection(VaultProtectionMode mode, string newPassword)
    {
        var header = new VaultFile(mode);
        // Only Windows Hello mode keeps this random key; password mode replaces it with the PBKDF2
        // result over a fresh 16-byte salt.
        var key = RandomNumberGenerator.GetBytes(32);
        if (mode == VaultProtectionMode.Password)
        {
            header = header with { Salt = RandomNumberGenerator.GetBytes(16), Iterations = Iterations };
            key = DeriveKey(newPassword, header);
        }
        else
        {
            header = header with { ProtectedKey = Protect(key) };
        }
        // Until the next Save the file still holds the old protection, which the new key cannot
        // decrypt, so Load fails in between.
        CryptographicOperations.ZeroMemory(_key);
        (_header, _key) = (header, key);
    }

    public VaultData Load()
    {
        var file = Read(Path);
        var plain = new byte[file.Ciphertext!.Length];
        using var aes = new AesGcm(_key, 16);
        aes.Decrypt(file.Nonce!, file.Ciphertext, file.Tag!, plain);
        return JsonSerializer.Deserialize<VaultData>(plain)!;
    }

    public void Save(VaultData vault)
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(vault);
        // A fresh random 12-byte nonce per save keeps nonces from repeating under the same key.
        var file = _header with { Nonce = RandomNumberGenerator.GetBytes(12), Tag = new byte[16], Ciphertext = new byte[plain.Length] };
        using (var aes = new AesGcm(_key, 16))
        {
            aes.Encrypt(file.Nonce, plain, file.Ciphertext, file.Tag);
        }
        // Writing a .tmp file and moving it over the vault replaces the file in one step, so a
        // failed write leaves the previous vault intact.
        var temp = Path + ".tmp";
        File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(file));
        File.Move(temp, Path, true);
    }

    public void Dispose() => CryptographicOperations.ZeroMemory(_key);

    private static VaultFile Read(string path) => JsonSerializer.Deserialize<VaultFile>(File.ReadAllBytes(path))!;

    private static byte[] DeriveKey(string password, VaultFile header) =>
        Rfc2898DeriveBytes.Pbkdf2(password, header.Salt!, header.Iterations, HashAlgorithmName.SHA256, 32);

    // DPAPI stays in its own methods so that password vaults never load it.
    private static byte[] Protect(byte[] key) => ProtectedData.Protect(key, null, DataProtectionScope.CurrentUser);

    private static byte[] Unprotect(byte[] key) => ProtectedData.Unprotect(key, null, DataProtectionScope.CurrentUser);

    private sealed record VaultFile(VaultProtectionMode Mode)
    {
        public byte[]? Salt { get; init; }
        public int Iterations { get; init; }
        public byte[]? ProtectedKey { get; init; }
        public byte[]? Nonce { get; init; }
        public byte[]? Tag { get; init; }
        public byte[]? Ciphertext { get; init; }
    }
}
