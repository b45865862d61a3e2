/*
 * Exercises Dropbox sign-in, error wording, uploads and the sync done before a vault opens, using
 * DropboxCloudService and DropboxCloudCoordinator. Each test instance gets its own temporary
 * folder, which Dispose deletes with its contents, so the local vault, the check copy and the
 * catalog file never outlive a test. Every test that needs a connection gets it from SignInAsync,
 * which completes a fresh authorization flow on each call.
 */
using AuthCodeDesk.Models;
using AuthCodeDesk.Services;
using Dropbox.Api;

namespace AuthCodeDesk.Tests;

public sealed class DropboxTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("AuthCodeDesk").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// Pads both the app key and the code with spaces and makes each app key unique, so tests can
    /// check that inputs are trimmed. A code of " " arrives here as three spaces, which is blank
    /// after trimming.
    /// </summary>
    private static Task<DropboxConnection> SignInAsync(string code = "einmalcode") =>
        DropboxCloudService.CompleteAuthorizationAsync(DropboxCloudService.CreateAuthorizationFlow(), $" app-{Guid.NewGuid():N} ", $" {code} ");

    [Fact]
    public async Task SignInCompletesIntoAConnectionWithTheAccount()
    {
        var connection = await SignInAsync();

        // The app key must come back with its padding removed, and the account fields and refresh
        // token must be filled in.
        Assert.StartsWith("app-", connection.AppKey);
        Assert.False(connection.AppKey.EndsWith(' '));
        Assert.NotEmpty(connection.AccountId);
        Assert.NotEmpty(connection.AccountName);
        Assert.NotEmpty(connection.RefreshToken);
    }

    [Fact]
    public async Task ErrorsAreDescribedInGerman()
    {
        // A code of only spaces must fail inside the OAuth step. Describe turns that exception
        // into a sign-in message, while another exception's own text passes through unchanged.
        var signIn = await Assert.ThrowsAsync<OAuth2Exception>(() => SignInAsync(" "));

        Assert.Contains("Anmeldung", DropboxErrors.Describe(signIn));
        Assert.Equal("Bitte erneut versuchen.", DropboxErrors.Describe(new InvalidOperationException("Bitte erneut versuchen.")));
    }

    [Fact]
    public async Task UploadNewRefusesAnExistingFile()
    {
        var client = new DropboxCloudService(await SignInAsync());
        var local = Path.Combine(_folder, "tresor.vault");
        File.WriteAllText(local, "tresor");

        await client.UploadNewAsync(local, "/tresor.vault");

        // ThrowsAny also accepts subclasses, so any Dropbox error type satisfies the check that a
        // second create at the same path is refused.
        await Assert.ThrowsAnyAsync<DropboxException>(() => client.UploadNewAsync(local, "/tresor.vault"));
    }

    /// <summary>
    /// The case with neither side changed is not listed. Each listed case changes the local side,
    /// the remote side or both, relative to the state right after the first upload.
    /// </summary>
    [Theory]
    [InlineData(false, true)]
    [InlineData(true, false)]
    [InlineData(true, true)]
    public async Task PrepareForOpenSyncsTheChangedSide(bool localChanged, bool remoteChanged)
    {
        var client = new DropboxCloudService(await SignInAsync());
        var local = Path.Combine(_folder, "tresor.vault");
        File.WriteAllText(local, "start");
        var upload = await client.UploadNewAsync(local, "/tresor.vault");
        // Revision and LocalHash record the state right after the first upload, and both sides'
        // changes are made against that recorded state.
        var descriptor = new VaultDescriptor
        {
            Path = local,
            StorageKind = VaultStorageKind.DropboxApi,
            RemotePath = "/tresor.vault",
            Revision = upload.Revision,
            LocalHash = DropboxCloudCoordinator.Hash(local)
        };
        var catalog = new VaultCatalogData { Vaults = [descriptor] };
        var catalogStore = new VaultCatalogStore(Path.Combine(_folder, "vaults.json"));
        if (remoteChanged)
        {
            var other = Path.Combine(_folder, "other.vault");
            File.WriteAllText(other, "dropbox");
            // Passing the first upload's revision makes this an update of the same remote path, so
            // Dropbox ends up one revision ahead of the descriptor.
            await client.UploadAsync(other, "/tresor.vault", upload.Revision);
        }
        if (localChanged)
        {
            File.WriteAllText(local, "lokal");
        }

        var outcome = await DropboxCloudCoordinator.PrepareForOpenAsync(descriptor, catalog, catalogStore, client);

        // Remote content wins whenever it changed, including when both sides changed, and only a
        // purely local change is expected to reach Dropbox. For example, (true, true) ends with
        // both copies holding "dropbox" and a conflict copy reported.
        var expected = remoteChanged ? "dropbox" : "lokal";
        var check = Path.Combine(_folder, "check.vault");
        var remote = await client.DownloadAsync("/tresor.vault", check);
        Assert.Equal(expected, File.ReadAllText(local));
        Assert.Equal(expected, File.ReadAllText(check));
        // The catalog reloaded from disk, not the in-memory descriptor, must carry the revision
        // Dropbox now holds.
        Assert.Equal(remote.Revision, catalogStore.Load().Vaults.Single().Revision);
        Assert.Equal(localChanged && remoteChanged, outcome.CreatedConflictCopy);
    }
}
