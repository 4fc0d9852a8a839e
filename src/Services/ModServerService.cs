using System.Net.Http.Headers;
using System.Text.Json;
using ModManager.Models;

namespace ModManager.Services;

/// <summary>
/// Reads the mod site's catalogue: the mod list and the game list. A failed request or an
/// unreadable reply throws, so callers can fall back to the cache.
/// </summary>
public class ModServerService
{
    public Task<ModListResponse> FetchModsAsync(string serverUrl, string? token) =>
        GetAsync<ModListResponse>(serverUrl, "mod_list", token);

    public Task<GameListResponse> FetchGamesAsync(string serverUrl) =>
        GetAsync<GameListResponse>(serverUrl, "game_list", null);

    private static async Task<T> GetAsync<T>(string serverUrl, string action, string? token)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        // The token is sent only when signed in; the catalogue is public.
        if (!string.IsNullOrEmpty(token))
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var json = await http.GetStringAsync(serverUrl.TrimEnd('/') + "?action=" + action);
        return JsonSerializer.Deserialize<T>(json)
            ?? throw new InvalidDataException("The server sent an empty reply.");
    }
}
