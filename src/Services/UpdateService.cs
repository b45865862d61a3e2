using System.Net.Http;
using System.Net.Http.Json;

namespace AuthCodeDesk.Services;

public sealed record UpdateInfo(Version Version, string Url);

public static class UpdateService
{
    /// <summary>
    /// Reads the feed's JSON ({"Version": "1.2.0", "Url": "…"}) and returns it when it is newer.
    /// </summary>
    public static async Task<UpdateInfo?> CheckAsync(HttpClient http, string feedUrl, Version current)
    {
        var feed = await http.GetFromJsonAsync<UpdateInfo>(feedUrl);
        return feed != null && feed.Version > current ? feed : null;
    }
}
