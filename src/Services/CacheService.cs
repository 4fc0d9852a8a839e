/*
 * Keeps the last mod list and game list on disk as JSON files in a "ModManager/cache" folder under
 * the user's application-data directory. Each payload is wrapped in a CacheFile envelope with a
 * UTC timestamp, so a load returns both the data and when it was saved. Write swallows every
 * error, and Read returns null for a missing file, unreadable JSON or an envelope without data.
 */
using System.Text.Json;
using ModManager.Models;

namespace ModManager.Services;

// ── On-disk envelope ──────────────────────────────────────────────────────────

internal sealed class CacheFile<T> where T : class
{
    /// <summary>
    /// The JSON names are fixed to snake_case, independent of the C# property names.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("cached_at")]
    public DateTime CachedAt { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("data")]
    public T? Data { get; set; }
}

// ── CacheService ──────────────────────────────────────────────────────────────

/// <summary>
/// Persists the latest successful API responses to disk so the app can display
/// previously-loaded data immediately on startup.
/// Each cached entry includes a UTC timestamp so callers can show "last refreshed".
/// </summary>
public class CacheService
{
    private readonly string _cacheDir;

    /// <summary>
    /// Case-insensitive matching lets reads accept the payload's property names in any casing.
    /// </summary>
    private static readonly JsonSerializerOptions Opts = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    public CacheService()
    {
        _cacheDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ModManager", "cache");
        // Created eagerly so later writes need no existence check; a failure here propagates out
        // of the constructor.
        Directory.CreateDirectory(_cacheDir);
    }

    // ── Public API ────────────────────────────────────────────────────────

    public void SaveMods(ModListResponse data) => Write("mods", data);

    public (ModListResponse Data, DateTime CachedAt)? LoadMods() =>
        Read<ModListResponse>("mods");

    public void SaveGames(GameListResponse data) => Write("games", data);

    public (GameListResponse Data, DateTime CachedAt)? LoadGames() =>
        Read<GameListResponse>("games");

    // ── Internal helpers ──────────────────────────────────────────────────

    private void Write<T>(string key, T data) where T : class
    {
        try
        {
            var wrapper = new CacheFile<T> { CachedAt = DateTime.UtcNow, Data = data };
            var json    = JsonSerializer.Serialize(wrapper, Opts);
            // Each key maps to one file, e.g. "mods" to mods.json, which every save replaces.
            File.WriteAllText(Path.Combine(_cacheDir, $"{key}.json"), json);
        }
        catch { /* cache is best-effort — never throw */ }
    }

    private (T Data, DateTime CachedAt)? Read<T>(string key) where T : class
    {
        try
        {
            var path = Path.Combine(_cacheDir, $"{key}.json");
            if (!File.Exists(path)) return null;
            var json    = File.ReadAllText(path);
            var wrapper = JsonSerializer.Deserialize<CacheFile<T>>(json, Opts);
            // A file whose data is null is treated the same as a missing cache entry.
            if (wrapper?.Data is null) return null;
            return (wrapper.Data, wrapper.CachedAt);
        }
        catch { return null; }
    }
}
