/*
 * Synchronises a Dropbox vault's local copy with its Dropbox file, using the revision and local
 * hash recorded in the descriptor at the last sync. PrepareForOpenAsync runs before unlocking: it
 * downloads the Dropbox file, decides which side changed, uploads or takes over accordingly and
 * stores the new revision and hash in the catalog. PushAsync runs after each save and uploads only
 * over the recorded revision.
 */
using System.IO;
using System.Security.Cryptography;
using AuthCodeDesk.Models;

namespace AuthCodeDesk.Services;

public sealed record DropboxSyncOutcome(bool CreatedConflictCopy);

/// <summary>
/// Keeps the local file of a Dropbox vault and the Dropbox file in step, by the revision and the
/// local hash recorded at the last sync.
/// </summary>
public static class DropboxCloudCoordinator
{
    /// <summary>
    /// Resolves the client from the stored connection; the internal overload accepts any transfer
    /// client.
    /// </summary>
    public static Task<DropboxSyncOutcome> PrepareForOpenAsync(VaultDescriptor descriptor, VaultCatalogData catalog, VaultCatalogStore catalogStore) =>
        PrepareForOpenAsync(descriptor, catalog, catalogStore, ClientFor(descriptor));

    internal static async Task<DropboxSyncOutcome> PrepareForOpenAsync(
        VaultDescriptor descriptor, VaultCatalogData catalog, VaultCatalogStore catalogStore, IDropboxVaultTransferClient client)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(descriptor.Path))!);
        // The Dropbox file is downloaded beside the local file and removed in the finally block.
        var remoteCopy = descriptor.Path + ".dropbox";
        try
        {
            var remote = await client.DownloadAsync(descriptor.RemotePath, remoteCopy);
            var remoteChanged = remote.Revision != descriptor.Revision;
            // A missing local file counts as unchanged, so the Dropbox file is simply taken over.
            var localChanged = File.Exists(descriptor.Path) && Hash(descriptor.Path) != descriptor.LocalHash;
            // Only local changed: upload over the downloaded revision. Only remote changed, or
            // neither: take the Dropbox file. Both changed: keep the local file as a new conflict
            // copy in Dropbox, then take the Dropbox file.
            var conflict = localChanged && remoteChanged;
            if (localChanged && !remoteChanged)
            {
                descriptor.Revision = (await client.UploadAsync(descriptor.Path, descriptor.RemotePath, remote.Revision)).Revision;
            }
            else
            {
                if (conflict)
                {
                    await client.UploadNewAsync(descriptor.Path, ConflictPath(descriptor.RemotePath));
                }
                // Overwrites the local file.
                File.Move(remoteCopy, descriptor.Path, true);
                descriptor.Revision = remote.Revision;
            }
            // Hashes the file that now stands locally, so the next opening compares against it.
            descriptor.LocalHash = Hash(descriptor.Path);
            catalogStore.Save(catalog);
            return new DropboxSyncOutcome(conflict);
        }
        finally
        {
            File.Delete(remoteCopy);
        }
    }

    /// <summary>
    /// Uploads the saved local file over the revision of the last sync; a Dropbox file changed in
    /// the meantime is refused and left for the next opening.
    /// </summary>
    public static async Task PushAsync(VaultDescriptor descriptor, VaultCatalogData catalog, VaultCatalogStore catalogStore)
    {
        var upload = await ClientFor(descriptor).UploadAsync(descriptor.Path, descriptor.RemotePath, descriptor.Revision);
        descriptor.Revision = upload.Revision;
        descriptor.LocalHash = Hash(descriptor.Path);
        catalogStore.Save(catalog);
    }

    /// <summary>
    /// Upper-case hex of the SHA-256 of the whole file.
    /// </summary>
    internal static string Hash(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));

    private static string ConflictPath(string remotePath)
    {
        var extension = Path.GetExtension(remotePath);
        // Inserts a local-time stamp before the extension, e.g. /Work.vault becomes /Work
        // (Konfliktkopie <stamp>).vault; without an extension the stamp is appended.
        return remotePath[..^extension.Length] + $" (Konfliktkopie {DateTime.Now:yyyy-MM-dd HHmmss})" + extension;
    }

    /// <summary>
    /// Throws when the vault's connection is no longer stored.
    /// </summary>
    private static DropboxCloudService ClientFor(VaultDescriptor descriptor) => new(
        new DropboxConnectionStore(null).Load().FirstOrDefault(c => c.Id == descriptor.ConnectionId)
        ?? throw new InvalidOperationException("Die Dropbox-Verbindung dieses Tresors fehlt. Bitte Dropbox erneut verbinden."));
}
