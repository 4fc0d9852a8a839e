// Stand-in for the mod site that the Mod Manager talks to, and for its Discord sign-in. It is not
// the real site: it serves /index.php?action=… in the forms the program calls, from a data folder
// (--data, default ./data): games.json, mods.json, files/<mod id>, the tokens it issued and each
// user's cloud backups under backups/<user>. Publishing a version and the backups need a token.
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
            case "api_add_version":
            {
                if (store.UserOf(ctx.Request) is null) return Error(401, "Sign-in required");
                var form = await ctx.Request.ReadFormAsync();
                var id = form["mod_id"].ToString();
                var file = form.Files["mod_file"];
                if (file is null || string.IsNullOrWhiteSpace(form["version"]))
                    return Error(400, "mod_id, version and mod_file are required");
                if (store.ModsDocument()["mods"]!.AsArray().All(m => m!["id"]!.ToString() != id))
                    return Error(404, "No such mod");
                await using (var saved = File.Create(store.PathOf("files", id)))
                    await file.CopyToAsync(saved);
                store.UpdateMod(id, m =>
                {
                    m["version"] = form["version"].ToString();
                    m["file_name"] = file.FileName;
                    m["changelog"] = form["changelog"].ToString();
                    m["updated_at"] = DateTime.UtcNow.ToString("yyyy-MM-dd");
                });
                return Results.Json(new { ok = true });
            }
            case "backup_upload" or "backup_list" or "backup_download" or "backup_delete" or "backup_storage_info":
                return store.UserOf(ctx.Request) is { } owner
                    ? await BackupAsync(ctx, store.PathOf("backups", owner))
                    : Error(401, "Sign-in required");
            default:
                return Error(400, "Unknown action");
        }
    }

    private const long QuotaBytes = 1_073_741_824L;

    /// <summary>
    /// One user's backups: backups/&lt;user&gt;/&lt;id&gt;.zip with &lt;id&gt;.json beside it. An uploaded
    /// backup keeps the id of its file name, so it matches the program's local copy.
    /// </summary>
    private static async Task<IResult> BackupAsync(HttpContext ctx, string dir)
    {
        Directory.CreateDirectory(dir);
        var list = Directory.GetFiles(dir, "*.json")
            .Select(f => JsonNode.Parse(File.ReadAllText(f))!)
            .OrderByDescending(b => b["created_at"]!.ToString())
            .ToList();
        var used = list.Sum(b => (long)b["size_bytes"]!);
        var id = ctx.Request.Query["backup_id"].ToString();
        switch (ctx.Request.Query["action"].ToString())
        {
            case "backup_storage_info":
                return Results.Json(new { used_bytes = used, quota_bytes = QuotaBytes });
            case "backup_list":
                return Results.Text(new JsonObject { ["backups"] = new JsonArray([.. list]) }.ToJsonString(), "application/json");
            case "backup_upload":
            {
                var form = await ctx.Request.ReadFormAsync();
                var file = form.Files["backup"];
                if (file is null) return Error(400, "backup is required");
                id = Path.GetFileNameWithoutExtension(file.FileName);
                if (!IsBackupId(id)) return Error(400, "Invalid backup id");
                var previous = list.FirstOrDefault(b => b["id"]!.ToString() == id);
                if (used - (previous is null ? 0 : (long)previous["size_bytes"]!) + file.Length > QuotaBytes)
                    return Error(413, "Storage quota exceeded");
                await using (var saved = File.Create(Path.Combine(dir, id + ".zip")))
                    await file.CopyToAsync(saved);
                var meta = new JsonObject
                {
                    ["id"] = id,
                    ["label"] = form["label"].ToString(),
                    ["mod_count"] = int.TryParse(form["mod_count"], out var count) ? count : 0,
                    ["size_bytes"] = file.Length,
                    ["created_at"] = DateTime.UtcNow.ToString("o"),
                };
                File.WriteAllText(Path.Combine(dir, id + ".json"), meta.ToJsonString());
                return Results.Json(new { ok = true, id });
            }
            default:
                if (!IsBackupId(id) || !File.Exists(Path.Combine(dir, id + ".zip")))
                    return Error(404, "No such backup");
                if (ctx.Request.Query["action"] == "backup_download")
                    return Results.File(await File.ReadAllBytesAsync(Path.Combine(dir, id + ".zip")), "application/zip", id + ".zip");
                if (!HttpMethods.IsPost(ctx.Request.Method)) return Error(405, "Use POST");
                File.Delete(Path.Combine(dir, id + ".zip"));
                File.Delete(Path.Combine(dir, id + ".json"));
                return Results.Json(new { ok = true });
        }
    }

    private static bool IsBackupId(string id) =>
        id.Length > 0 && id.All(c => char.IsAsciiLetterOrDigit(c) || c is '_' or '-');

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
