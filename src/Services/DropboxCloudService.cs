/*
 * Signs in to Dropbox with PKCE and moves vault files between local paths and Dropbox paths for
 * one stored connection. Uploads either add a new file or update one only at an expected revision,
 * and downloads go through a temporary file before being moved into place.
 */
using System.IO;
using Dropbox.Api;
using Dropbox.Api.Files;

namespace AuthCodeDesk.Services;

public sealed record DropboxUploadResult(string RemotePath, string Revision);

public sealed record DropboxVaultInfo(string RemotePath, string Revision);

/// <summary>
/// Sign-in with the app key (PKCE, no app secret) and the vault transfer for one stored connection.
/// </summary>
public sealed class DropboxCloudService : IDropboxVaultTransferClient
{
    private readonly DropboxClient _client;

    public DropboxCloudService(DropboxConnection connection) =>
        _client = new DropboxClient(connection.RefreshToken, connection.AppKey);

    /// <summary>
    /// The same flow instance must be used for both the authorize URI and the code exchange, as it
    /// holds the PKCE verifier.
    /// </summary>
    public static PKCEOAuthFlow CreateAuthorizationFlow() => new();

    /// <summary>
    /// Offline access makes Dropbox issue a refresh token, which the connection stores.
    /// </summary>
    public static Uri CreateAuthorizationUri(PKCEOAuthFlow flow, string appKey) =>
        flow.GetAuthorizeUri(OAuthResponseType.Code, appKey.Trim(), tokenAccessType: TokenAccessType.Offline);

    public static async Task<DropboxConnection> CompleteAuthorizationAsync(PKCEOAuthFlow flow, string appKey, string code)
    {
        appKey = appKey.Trim();
        var token = await flow.ProcessCodeFlowAsync(code.Trim(), appKey);
        // The account is fetched with the new token to name the connection.
        var account = await new DropboxClient(token.RefreshToken, appKey).Users.GetCurrentAccountAsync();
        return new DropboxConnection
        {
            AppKey = appKey,
            AccountId = account.AccountId,
            AccountName = account.Name.DisplayName,
            RefreshToken = token.RefreshToken
        };
    }

    /// <summary>
    /// Add mode does not overwrite an existing file.
    /// </summary>
    public Task<DropboxUploadResult> UploadNewAsync(string localPath, string remotePath) =>
        UploadAsync(localPath, remotePath, WriteMode.Add.Instance);

    /// <summary>
    /// Update mode fails if the Dropbox file's revision differs from expectedRevision.
    /// </summary>
    public Task<DropboxUploadResult> UploadAsync(string localPath, string remotePath, string expectedRevision) =>
        UploadAsync(localPath, remotePath, new WriteMode.Update(expectedRevision));

    private async Task<DropboxUploadResult> UploadAsync(string localPath, string remotePath, WriteMode mode)
    {
        await using var stream = File.OpenRead(localPath);
        var file = await _client.Files.UploadAsync(remotePath, mode, body: stream);
        return new DropboxUploadResult(file.PathDisplay, file.Rev);
    }

    public async Task<DropboxVaultInfo> DownloadAsync(string remotePath, string localPath, string? expectedRevision = null, bool overwrite = true)
    {
        // Checked before any download starts.
        if (!overwrite && File.Exists(localPath))
        {
            throw new IOException("Die Datei ist bereits vorhanden und wird nicht überschrieben:\n" + localPath);
        }
        using var response = await _client.Files.DownloadAsync(remotePath, expectedRevision);
        // Writing to a side file first leaves the target untouched if the download fails.
        var temp = localPath + ".download";
        await using (var target = File.Create(temp))
        {
            await (await response.GetContentAsStreamAsync()).CopyToAsync(target);
        }
        File.Move(temp, localPath, overwrite);
        return new DropboxVaultInfo(response.Response.PathDisplay, response.Response.Rev);
    }
}
