/*
 * Keeps the saved Dropbox connections, with their refresh tokens, as one JSON list encrypted by
 * Windows DPAPI for the current user. Load decrypts and parses the whole file, or gives an empty
 * list when none exists; Upsert reloads that list, swaps in the connection with the same Id and
 * writes everything back.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace AuthCodeDesk.Services;

public sealed class DropboxConnection
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string AppKey { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string AccountName { get; set; } = string.Empty;
    public string RefreshToken { get; set; } = string.Empty;
}

/// <summary>
/// The Dropbox connections as DPAPI-protected JSON, since they hold refresh tokens.
/// </summary>
public sealed class DropboxConnectionStore
{
    private readonly string _path;

    public DropboxConnectionStore(string? path) =>
        _path = path ?? Path.Combine(PortableVaultSession.DataFolder, "dropbox.dat");

    public List<DropboxConnection> Load() => File.Exists(_path)
        ? JsonSerializer.Deserialize<List<DropboxConnection>>(
            ProtectedData.Unprotect(File.ReadAllBytes(_path), null, DataProtectionScope.CurrentUser))!
        : [];

    public void Upsert(DropboxConnection connection)
    {
        var connections = Load();
        // Removing by Id before adding makes this an upsert: a known connection moves to the end
        // of the list with its new values.
        connections.RemoveAll(c => c.Id == connection.Id);
        connections.Add(connection);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        File.WriteAllBytes(_path, ProtectedData.Protect(
            JsonSerializer.SerializeToUtf8Bytes(connections), null, DataProtectionScope.CurrentUser));
    }
}
