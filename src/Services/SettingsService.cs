using System.Text.Json;
using ModManager.Models;

namespace ModManager.Services;

/// <summary>
/// Reads and writes settings.json and the installed-mod manifest (installed.json) under the
/// roaming application data folder, beside CacheService's cache folder.
/// </summary>
public class SettingsService
{
    public static string AppDataDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ModManager");

    public static string ManifestPath => Path.Combine(AppDataDir, "installed.json");

    private static string SettingsPath => Path.Combine(AppDataDir, "settings.json");

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    public AppSettings Load() => Read<AppSettings>(SettingsPath);

    public void Save(AppSettings settings) => Write(SettingsPath, settings);

    public InstalledModManifest LoadManifest() => Read<InstalledModManifest>(ManifestPath);

    public void SaveManifest(InstalledModManifest manifest) => Write(ManifestPath, manifest);

    /// <summary>
    /// A missing or unreadable file gives the defaults, so a first start needs no file.
    /// </summary>
    private static T Read<T>(string path) where T : new()
    {
        try
        {
            if (File.Exists(path))
                return JsonSerializer.Deserialize<T>(File.ReadAllText(path)) ?? new T();
        }
        catch (JsonException) { }
        return new T();
    }

    private static void Write<T>(string path, T data)
    {
        Directory.CreateDirectory(AppDataDir);
        File.WriteAllText(path, JsonSerializer.Serialize(data, JsonOpts));
    }
}
