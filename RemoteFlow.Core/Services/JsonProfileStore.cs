using System.Text.Json;
using RemoteFlow.Core.Models;

namespace RemoteFlow.Core.Services;

/// <summary>
/// Reads the saved connection profiles from RemoteFlow/profiles.json in the user's application-data folder.
/// </summary>
public class JsonProfileStore
{
    private static readonly string ProfilesPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "RemoteFlow", "profiles.json");

    /// <summary>Returns the saved profiles; no file means no profiles.</summary>
    public async Task<IReadOnlyList<ConnectionProfile>> LoadAsync()
    {
        if (!File.Exists(ProfilesPath)) return [];
        await using var stream = File.OpenRead(ProfilesPath);
        return await JsonSerializer.DeserializeAsync<List<ConnectionProfile>>(stream) ?? [];
    }
}
