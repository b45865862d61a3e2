/*
 * Keeps the program preferences as plain JSON in the data folder, giving defaults when the file is
 * missing, and decides whether the program may start: MayOpen calls the verify callback only when
 * RequireHelloAtStart is set, so with that setting off no check runs.
 */
using System.IO;
using System.Text.Json;

namespace AuthCodeDesk.Services;

public sealed class ProgramPreferences
{
    public bool RequireHelloAtStart { get; set; }
    /// <summary>
    /// Address of the update feed; empty means no update check.
    /// </summary>
    public string UpdateFeedUrl { get; set; } = string.Empty;
}

public sealed class ProgramPreferencesStore
{
    private readonly string _path;

    public ProgramPreferencesStore(string? path = null) =>
        _path = path ?? Path.Combine(PortableVaultSession.DataFolder, "preferences.json");

    public ProgramPreferences Load() => File.Exists(_path)
        ? JsonSerializer.Deserialize<ProgramPreferences>(File.ReadAllText(_path))!
        : new ProgramPreferences();

    public void Save(ProgramPreferences preferences)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        File.WriteAllText(_path, JsonSerializer.Serialize(preferences));
    }
}

public static class ProgramStartProtection
{
    public static bool MayOpen(ProgramPreferences preferences, Func<bool> verify) =>
        !preferences.RequireHelloAtStart || verify();
}
