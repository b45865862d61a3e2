using System.Threading.Tasks;

namespace AuthCodeDesk.Services;

interface IDropboxVaultTransferClient
{
    Task<DropboxUploadResult> UploadNewAsync(string localPath, string remotePath);
    /// <summary>
    /// Overwrites the Dropbox file only while it still has the expected revision.
    /// </summary>
    Task<DropboxUploadResult> UploadAsync(string localPath, string remotePath, string expectedRevision);
    /// <summary>
    /// Omitting the last two arguments passes no expected revision and overwrite as true.
    /// </summary>
    Task<DropboxVaultInfo> DownloadAsync(string remotePath, string localPath, string? expectedRevision = null, bool overwrite = true);
}
