// Stand-in for DropboxClient of the Dropbox SDK (package Dropbox.Api), which no registry here serves:
// each account's files live in a folder under the temp folder, each upload gets a new revision.
using Dropbox.Api.Files;
using Dropbox.Api.Stone;
using Dropbox.Api.Users;

namespace Dropbox.Api
{
    public class DropboxException(string message) : Exception(message);

    public sealed class ApiException<TError>(TError errorResponse) : DropboxException(errorResponse?.ToString() ?? string.Empty)
    {
        public TError ErrorResponse { get; } = errorResponse;
    }

    public sealed class DropboxClient
    {
        /// <summary>
        /// This stub ignores the refresh token, takes the account from the app key alone and keeps
        /// files in a local temp folder, while the real DropboxClient uses the token to reach the
        /// Dropbox service.
        /// </summary>
        public DropboxClient(string oauth2RefreshToken, string appKey)
        {
            var accountId = PKCEOAuthFlow.AccountId(appKey);
            Users = new UsersUserRoutes(accountId);
            Files = new FilesUserRoutes(Path.Combine(Path.GetTempPath(), "DropboxStandIn", accountId.Replace(':', '_')));
        }

        public UsersUserRoutes Users { get; }
        public FilesUserRoutes Files { get; }
    }
}

namespace Dropbox.Api.Stone
{
    public interface IDownloadResponse<out TResponse> : IDisposable
    {
        TResponse Response { get; }
        Task<Stream> GetContentAsStreamAsync();
    }
}

namespace Dropbox.Api.Users
{
    public sealed record Name(string DisplayName);

    public sealed record FullAccount(string AccountId, Name Name);

    public sealed class UsersUserRoutes(string accountId)
    {
        public Task<FullAccount> GetCurrentAccountAsync() =>
            Task.FromResult(new FullAccount(accountId, new Name("Dropbox-Konto " + accountId[5..13])));
    }
}

namespace Dropbox.Api.Files
{
    public abstract class WriteMode
    {
        public sealed class Add : WriteMode
        {
            public static readonly Add Instance = new();
        }

        public sealed class Update(string value) : WriteMode
        {
            public string Value { get; } = value;
        }
    }

    public sealed record FileMetadata(string PathDisplay, string Rev);

    public sealed class FilesUserRoutes(string root)
    {
        public async Task<FileMetadata> UploadAsync(string path, WriteMode mode, Stream body)
        {
            var file = Local(path);
            var current = Revision(file);
            if (mode is WriteMode.Add && current != null || mode is WriteMode.Update update && update.Value != current)
            {
                throw new ApiException<string>("path/conflict: " + path);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            await using (var target = File.Create(file))
            {
                await body.CopyToAsync(target);
            }
            var rev = Guid.NewGuid().ToString("N");
            await File.WriteAllTextAsync(file + ".rev", rev);
            return new FileMetadata(path, rev);
        }

        /// <summary>
        /// A rev other than the current one throws not_found here, whereas the real SDK downloads
        /// that earlier revision.
        /// </summary>
        public Task<IDownloadResponse<FileMetadata>> DownloadAsync(string path, string? rev = null)
        {
            var file = Local(path);
            var current = Revision(file);
            return current == null || rev != null && rev != current
                ? throw new ApiException<string>("path/not_found: " + path)
                : Task.FromResult<IDownloadResponse<FileMetadata>>(new Download(new FileMetadata(path, current), File.ReadAllBytes(file)));
        }

        private string Local(string path) => Path.Combine(root, path.TrimStart('/'));

        private static string? Revision(string file) => File.Exists(file) ? File.ReadAllText(file + ".rev") : null;

        private sealed class Download(FileMetadata response, byte[] content) : IDownloadResponse<FileMetadata>
        {
            public FileMetadata Response => response;
            public Task<Stream> GetContentAsStreamAsync() => Task.FromResult<Stream>(new MemoryStream(content));
            public void Dispose() { }
        }
    }
}
