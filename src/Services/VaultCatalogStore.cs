/*
 * Keeps the list of known vaults as plain JSON in the data folder; Load never returns an empty
 * list, adding the local default vault when needed. GetLocalFallback picks a local, non-Dropbox
 * vault, preferring one whose file exists, and adds the default entry to the catalog object when
 * no candidate is present; only Save writes that addition to disk.
 */
using System.IO;
using System.Text.Json;
using AuthCodeDesk.Models;

namespace AuthCodeDesk.Services;

public sealed class VaultCatalogStore
{
    private readonly string _path;

    public VaultCatalogStore(string? path = null) =>
        _path = path ?? Path.Combine(PortableVaultSession.DataFolder, "vaults.json");

    public VaultCatalogData Load()
    {
        var catalog = File.Exists(_path)
            ? JsonSerializer.Deserialize<VaultCatalogData>(File.ReadAllText(_path))!
            : new VaultCatalogData();
        if (catalog.Vaults.Count == 0)
        {
            catalog.Vaults.Add(DefaultVault());
        }
        return catalog;
    }

    public void Save(VaultCatalogData catalog)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        File.WriteAllText(_path, JsonSerializer.Serialize(catalog));
    }

    /// <summary>
    /// The first local vault whose file exists, else the default one, added when missing.
    /// </summary>
    public VaultDescriptor GetLocalFallback(VaultCatalogData catalog)
    {
        // The second search finds the default entry even before its file exists, so it is not
        // added twice.
        var local = catalog.Vaults.FirstOrDefault(v => !v.IsDropboxApi && File.Exists(v.Path))
            ?? catalog.Vaults.FirstOrDefault(v => !v.IsDropboxApi && v.Path == PortableVaultSession.DefaultVaultPath);
        if (local == null)
        {
            local = DefaultVault();
            catalog.Vaults.Add(local);
        }
        return local;
    }

    private static VaultDescriptor DefaultVault() => new() { Name = "Lokaler Tresor", Path = PortableVaultSession.DefaultVaultPath };
}
