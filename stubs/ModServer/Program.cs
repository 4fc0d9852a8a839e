// Stand-in for the mod site that the Mod Manager talks to, and for its Discord sign-in. It is not
// the real site: it serves /index.php?action=… in the forms the program calls, from a data folder
// (--data, default ./data): games.json, mods.json, files/<mod id> and the tokens it issued.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.WebUtilities;

namespace ModServer;

public static class StubServer
{
    public static void Main(string[] args) => Create(args).Run();

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var store = new DataStore(builder.Configuration["data"] ?? Path.Combine(builder.Environment.ContentRootPath, "data"));
        var app = builder.Build();
        app.MapMethods("/index.php", ["GET", "POST"], (Delegate)((HttpContext ctx) => HandleAsync(ctx, store)));
        return app;
    }

    private static async Task<IResult> HandleAsync(HttpContext ctx, DataStore store)
    {
        var query = ctx.Request.Query;
        switch (query["action"].ToString())
        {
            case "mod_list":
            {
                var self = $"{ctx.Request.Scheme}://{ctx.Request.Host}{ctx.Request.Path}";
                var doc = store.ModsDocument();
                foreach (var mod in doc["mods"]!.AsArray())
                    mod!["download_url"] = $"{self}?action=download&mod_id={mod["id"]}";
                doc["server_version"] = "1.0";
                return Results.Text(doc.ToJsonString(), "application/json");
            }
            case "game_list":
                return Results.Text(store.ReadText("games.json"), "application/json");
            case "download":
            {
                var id = query["mod_id"].ToString();
                var mod = store.ModsDocument()["mods"]!.AsArray().FirstOrDefault(m => m!["id"]!.ToString() == id);
                if (mod is null || !File.Exists(store.PathOf("files", id)))
                    return Error(404, "No such mod");
                store.UpdateMod(id, m => m["downloads"] = (int?)m["downloads"] + 1 ?? 1);
                return Results.File(await File.ReadAllBytesAsync(store.PathOf("files", id)),
                    "application/octet-stream", mod["file_name"]!.ToString());
            }
            case "discord_login":
            {
                // Stands in for Discord's consent page: the browser goes straight back to the
                // program's callback with a new token. "user" picks the account (default Player).
                var redirect = query["redirect_uri"].ToString();
                if (!Uri.TryCreate(redirect, UriKind.Absolute, out _))
                    return Error(400, "redirect_uri is required");
                var user = query["user"].ToString() is { Length: > 0 } u ? u : "Player";
                var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
                store.AddToken(token, user);
                return Results.Redirect(QueryHelpers.AddQueryString(redirect,
                    new Dictionary<string, string?> { ["token"] = token, ["username"] = user }));
            }
            default:
                return Error(400, "Unknown action");
        }
    }

    private static IResult Error(int status, string message) =>
        Results.Json(new { error = message }, statusCode: status);
}

/// <summary>
/// The stand-in's state, as files in its data folder. One lock keeps concurrent requests apart.
/// </summary>
public class DataStore(string root)
{
    private readonly object _gate = new();

    public string PathOf(params string[] parts) => Path.Combine([root, .. parts]);

    public string ReadText(string name)
    {
        lock (_gate) return File.ReadAllText(PathOf(name));
    }

    public JsonNode ModsDocument()
    {
        lock (_gate) return JsonNode.Parse(File.ReadAllText(PathOf("mods.json")))!;
    }

    public void UpdateMod(string id, Action<JsonNode> change)
    {
        lock (_gate)
        {
            var doc = ModsDocument();
            var mod = doc["mods"]!.AsArray().First(m => m!["id"]!.ToString() == id)!;
            change(mod);
            File.WriteAllText(PathOf("mods.json"), doc.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    public void AddToken(string token, string user)
    {
        lock (_gate)
        {
            var tokens = Tokens();
            tokens[token] = user;
            File.WriteAllText(PathOf("tokens.json"), JsonSerializer.Serialize(tokens));
        }
    }

    /// <summary>
    /// The user a bearer token was issued to, or null for a missing or unknown token.
    /// </summary>
    public string? UserOf(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
        lock (_gate) return Tokens().GetValueOrDefault(header["Bearer ".Length..].Trim());
    }

    private Dictionary<string, string> Tokens() => File.Exists(PathOf("tokens.json"))
        ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(PathOf("tokens.json")))!
        : new();
}
