/*
 * Holds the list of known vaults and the id of the last opened one. A descriptor gives a vault's
 * local path and, for Dropbox vaults, the connection, remote path, revision and hash that
 * synchronisation compares.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using AuthCodeDesk.Services;

namespace AuthCodeDesk.Models;

public sealed class VaultCatalogData
{
    public List<VaultDescriptor> Vaults { get; set; } = [];
    public string LastVaultId { get; set; } = string.Empty;
}

public sealed class VaultDescriptor
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public VaultStorageKind StorageKind { get; set; }
    public string ConnectionId { get; set; } = string.Empty;
    public string RemotePath { get; set; } = string.Empty;
    /// <summary>
    /// Dropbox revision of the file at the last sync; uploads expect it to be unchanged.
    /// </summary>
    public string Revision { get; set; } = string.Empty;
    /// <summary>
    /// SHA-256 of the local file at the last Dropbox sync.
    /// </summary>
    public string LocalHash { get; set; } = string.Empty;

    /// <summary>
    /// Derived from StorageKind, so it is not written to JSON.
    /// </summary>
    [JsonIgnore]
    public bool IsDropboxApi => StorageKind == VaultStorageKind.DropboxApi;
}
