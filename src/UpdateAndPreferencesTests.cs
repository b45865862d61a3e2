/*
 * Self-test that returns true only when every check passes: preferences round-trip through a
 * temporary file, MayOpen follows the Hello setting, and the update check against a fake HTTP
 * handler reports 2.1 as newer than 1.0 but not than 2.1. Any exception counts as failure, and the
 * finally block deletes the temporary file.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using AuthCodeDesk.Services;

namespace AuthCodeDesk;

/// <summary>
/// Checks behind --update-self-test: the preferences, the start protection and the update check.
/// </summary>
internal static class UpdateAndPreferencesTests
{
    private const string FeedUrl = "https://updates.invalid/authcodedesk.json";

    public static async Task<bool> RunAsync()
    {
        var path = Path.Combine(Path.GetTempPath(), "AuthCodeDesk-preferences-" + Guid.NewGuid().ToString("N") + ".json");
        try
        {
            var store = new ProgramPreferencesStore(path);
            store.Save(new ProgramPreferences { RequireHelloAtStart = true, UpdateFeedUrl = FeedUrl });
            var preferences = store.Load();
            if (!preferences.RequireHelloAtStart || preferences.UpdateFeedUrl != FeedUrl)
            {
                return false;
            }
            // Setting on with verification failing must block, setting on with it succeeding must
            // allow, and default preferences must allow even though verify fails.
            if (ProgramStartProtection.MayOpen(preferences, () => false) ||
                !ProgramStartProtection.MayOpen(preferences, () => true) ||
                !ProgramStartProtection.MayOpen(new ProgramPreferences(), () => false))
            {
                return false;
            }
            using var http = new HttpClient(new FeedHandler());
            var update = await UpdateService.CheckAsync(http, preferences.UpdateFeedUrl, new Version(1, 0));
            return update?.Url == "https://updates.invalid/2.1" &&
                   await UpdateService.CheckAsync(http, preferences.UpdateFeedUrl, new Version(2, 1)) == null;
        }
        catch (Exception)
        {
            return false;
        }
        finally
        {
            File.Delete(path);
        }
    }

    private sealed class FeedHandler : HttpMessageHandler
    {
        /// <summary>
        /// Only the exact feed address answers with JSON; anything else gets 404, which
        /// GetFromJsonAsync turns into an exception.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(request.RequestUri?.ToString() == FeedUrl
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("""{"Version":"2.1","Url":"https://updates.invalid/2.1"}""") }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
    }
}
