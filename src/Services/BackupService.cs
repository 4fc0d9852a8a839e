/*
 * Backs up a game's mod setup and saves into per-backup folders, restores them, and syncs them
 * with a backup server. A local backup is a folder named by its id under the backups directory,
 * holding the copied files plus a snapshot.json manifest. CreateBackupAsync writes that layout,
 * ListBackups reads it back, and RestoreBackupAsync copies its files out again. Cloud calls send
 * bearer-authenticated requests to one server URL with an action query parameter.
 * DownloadAndRestoreCloudBackupAsync turns a downloaded zip into a temporary local backup folder
 * so it can reuse RestoreBackupAsync, then removes it.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text.Json;
using ModManager.Models;

namespace ModManager.Services;

public class BackupService
{
    /// <summary>
    /// Root folder for local backups; each backup lives in an immediate subfolder named by its
    /// snapshot Id.
    /// </summary>
    private readonly string _backupsDir;
    /// <summary>
    /// 1_073_741_824 is 1024 × 1024 × 1024 bytes.
    /// </summary>
    public const long CloudQuotaBytes = 1_073_741_824L; // 1 GB

    private static readonly JsonSerializerOptions JsonOpts =
        new() { WriteIndented = true };

    public BackupService()
    {
        _backupsDir = Path.Combine(SettingsService.AppDataDir, "backups");
    }

    // ── Platform path helper ──────────────────────────────────────────────────

    /// Returns the game's Alaska Gold Fever saves directory, or null if not found.
    public static string? GetGameSavesPath()
    {
        // On Windows the saves folder sits under the user profile's AppData/LocalLow; the game
        // folder is returned only if it already exists.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            var path = Path.Combine(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                             "AppData", "LocalLow"),
                "Baked Games/Alaska Gold Fever/Data");
            return Directory.Exists(path) ? path : null;
        }

        // On Linux the game runs under a compatibility prefix inside a Steam library, so each
        // known Steam root is probed in order and the first existing candidate wins.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string[] steamRoots =
            [
                Path.Combine(home, ".local", "share", "Steam"),
                Path.Combine(home, ".steam", "steam"),
                Path.Combine(home, ".steam", "root"),
                $"/var/home/{Environment.UserName}/.local/share/Steam",
                Path.Combine(home, ".var", "app", "com.valvesoftware.Steam",
                             ".local", "share", "Steam"),   // Flatpak Steam
            ];
            const string gameRelative =
                "steamapps/compatdata/1674200/pfx/drive_c/users/" +
                "steamuser/AppData/LocalLow/Baked Games/Alaska Gold Fever/Data";
            foreach (var steamRoot in steamRoots)
            {
                var candidate = Path.Combine(steamRoot, gameRelative);
                if (Directory.Exists(candidate)) return candidate;
            }
        }

        // Reached on any other OS, or when no Linux candidate exists.
        return null;
    }

    // ── Storage info ──────────────────────────────────────────────────────────

    public (long bytes, string dir) GetLocalStorageInfo()
    {
        // A missing backups folder reports zero bytes rather than throwing.
        if (!Directory.Exists(_backupsDir))
            return (0, _backupsDir);
        // Sums every file recursively, so the snapshot.json manifests count toward the total.
        var bytes = Directory.GetFiles(_backupsDir, "*", SearchOption.AllDirectories)
            .Sum(f => new FileInfo(f).Length);
        return (bytes, _backupsDir);
    }

    /// <summary>
    /// Returns null on a non-success status, malformed JSON, a missing used_bytes or quota_bytes
    /// property, a network error or cancellation, since the catch takes every exception.
    /// </summary>
    public async Task<(long used, long quota)?> GetCloudStorageInfoAsync(
        string serverUrl, string bearerToken, CancellationToken ct = default)
    {
        try
        {
            using var http = new HttpClient();
            http.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", bearerToken);
            // A trailing slash is trimmed before the query is appended, so a URL ending in "/api/"
            // becomes "/api?action=backup_storage_info".
            var url  = serverUrl.TrimEnd('/') + "?action=backup_storage_info";
            var resp = await http.GetAsync(url, ct);
            if (!resp.IsSuccessStatusCode) return null;
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            return (doc.RootElement.GetProperty("used_bytes").GetInt64(),
                    doc.RootElement.GetProperty("quota_bytes").GetInt64());
        }
        catch { return null; }
    }

    // ── Cloud backup list ─────────────────────────────────────────────────────

    public async Task<List<BackupSnapshot>?> FetchCloudBackupsAsync(
        string serverUrl, string bearerToken, CancellationToken ct = default)
    {
        try
        {
            using var http = new HttpClient();
            http.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", bearerToken);
            var url  = serverUrl.TrimEnd('/') + "?action=backup_list";
            var resp = await http.GetAsync(url, ct);
            if (!resp.IsSuccessStatusCode) return null;

            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            // Accepts either an object with a "backups" array or a bare top-level array.
            var arr = doc.RootElement.TryGetProperty("backups", out var b)
                ? b : doc.RootElement;

            var list = new List<BackupSnapshot>();
            foreach (var el in arr.EnumerateArray())
            {
                // Reading the raw text and trimming quotes accepts both numeric and string ids: 42
                // gives "42" and "abc" in quotes gives abc. A missing id becomes an empty string.
                var id = el.TryGetProperty("id", out var idEl)
                    ? idEl.GetRawText().Trim('"') : "";
                var createdAt = DateTime.MinValue;
                if (el.TryGetProperty("created_at", out var dateEl))
                {
                    var dateStr = dateEl.GetRawText().Trim('"');
                    // An unparsable or absent date leaves CreatedAt at DateTime.MinValue instead
                    // of failing the whole list.
                    if (!DateTime.TryParse(dateStr, null,
                            System.Globalization.DateTimeStyles.AssumeUniversal,
                            out createdAt))
                        createdAt = DateTime.MinValue;
                }
                // A non-numeric mod_count or size_bytes throws inside GetInt32 or GetInt64, and
                // the outer catch then returns null for the entire list.
                list.Add(new BackupSnapshot
                {
                    Id        = id,
                    Label     = el.TryGetProperty("label",      out var l)  ? l.GetString() ?? "" : "",
                    ModCount  = el.TryGetProperty("mod_count",  out var mc) ? mc.GetInt32() : 0,
                    SizeBytes = el.TryGetProperty("size_bytes", out var sz) ? sz.GetInt64() : 0,
                    CreatedAt = createdAt,
                    Files     = Array.Empty<string>(),  // not needed for cloud browse display
                });
            }
            return list;
        }
        catch { return null; }
    }

    /// <summary>
    /// Only subfolders containing snapshot.json are listed. Manifests that fail to deserialize are
    /// skipped silently, and the result is ordered newest first by CreatedAt.
    /// </summary>
    public List<BackupSnapshot> ListBackups()
    {
        if (!Directory.Exists(_backupsDir)) return [];

        var dirs = Directory.GetDirectories(_backupsDir);
        var list = new List<BackupSnapshot>();
        foreach (var dir in dirs)
        {
            var manifest = Path.Combine(dir, "snapshot.json");
            if (!File.Exists(manifest)) continue;
            try
            {
                var snap = JsonSerializer.Deserialize<BackupSnapshot>(
                    File.ReadAllText(manifest));
                if (snap is not null) list.Add(snap);
            }
            catch { }
        }
        return list.OrderByDescending(s => s.CreatedAt).ToList();
    }

    /// Download a cloud backup from the server, extract it to a local snapshot folder, then
    /// restore from that folder.
    public async Task DownloadAndRestoreCloudBackupAsync(
        BackupSnapshot snapshot,
        string serverUrl, string bearerToken,
        string gamePath,
        IProgress<(string message, double percent)>? progress = null,
        CancellationToken ct = default)
    {
        // The zip goes to the system temp folder and the extraction to a "cloud_"-prefixed folder
        // under the backups directory, so a local backup with the same Id is not overwritten.
        var zipPath = Path.Combine(Path.GetTempPath(), $"mm_cloud_{snapshot.Id}.zip");
        var tempId  = $"cloud_{snapshot.Id}";
        var tempDir = Path.Combine(_backupsDir, tempId);
        // An Id containing a directory separator places the file one level deeper, so its parent
        // no longer equals the base folder and the method throws. The check runs before the try
        // block, so nothing is created or deleted for a rejected Id.
        if (!IsDirectChild(Path.GetTempPath(), zipPath) || !IsDirectChild(_backupsDir, tempDir))
            throw new InvalidDataException($"Invalid backup id: {snapshot.Id}");
        try
        {
            progress?.Report(("Connecting to cloud...", 2));

            // The timeout is raised to ten minutes because whole archives are downloaded in one
            // request.
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            http.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", bearerToken);
            var url = serverUrl.TrimEnd('/') + "?action=backup_download&backup_id=" + snapshot.Id;
            // ResponseHeadersRead lets the body be streamed to disk in chunks instead of being
            // buffered in memory first.
            using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!resp.IsSuccessStatusCode)
            {
                var msg = await resp.Content.ReadAsStringAsync(ct);
                throw new Exception($"Server returned {(int)resp.StatusCode}: {msg.Trim()}");
            }

            // Falls back to the size reported by the backup list when the server sends no
            // Content-Length. If both are zero, no download progress is reported.
            var totalBytes = resp.Content.Headers.ContentLength ?? snapshot.SizeBytes;
            await using var netStream = await resp.Content.ReadAsStreamAsync(ct);
            await using (var fileStream = new FileStream(
                zipPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
            {
                var buffer = new byte[81920];
                long downloaded = 0;
                int read;
                while ((read = await netStream.ReadAsync(buffer, ct)) > 0)
                {
                    await fileStream.WriteAsync(buffer.AsMemory(0, read), ct);
                    downloaded += read;
                    if (totalBytes > 0)
                    {
                        // Downloading takes the 0–40 range: 5 MB of 10 MB gives 5/10 × 40 = 20.
                        var pct = (double)downloaded / totalBytes * 40;
                        progress?.Report(($"Downloading… {downloaded / 1_048_576.0:F1} MB", pct));
                    }
                }
            }

            progress?.Report(("Extracting...", 42));
            // Use a temp local snapshot ID so it doesn't clobber an existing local backup
            if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true);
            Directory.CreateDirectory(tempDir);
            // Extraction fills a freshly recreated folder, so files left from an earlier attempt
            // cannot mix in.
            ZipFile.ExtractToDirectory(zipPath, tempDir, overwriteFiles: true);

            // Update snapshot file list to match what we actually extracted
            snapshot = snapshot with { Id = tempId };
            // The list is rebuilt from disk because cloud list entries carry an empty Files array;
            // the archive's own snapshot.json is not a file to restore.
            snapshot.Files = Directory.GetFiles(tempDir, "*", SearchOption.AllDirectories)
                .Select(f => Path.GetRelativePath(tempDir, f)).Where(f => f != "snapshot.json").ToArray();
            // Writes the updated manifest so the folder has the same layout as a locally created
            // backup while it exists. RestoreBackupAsync itself works from the in-memory snapshot,
            // whose Id now points at this folder.
            await File.WriteAllTextAsync(
                Path.Combine(tempDir, "snapshot.json"),
                JsonSerializer.Serialize(snapshot, JsonOpts), ct);

            // RestoreBackupAsync then reports its own 0–100 percentages through the same progress
            // sink.
            progress?.Report(("Restoring files...", 60));
            await RestoreBackupAsync(snapshot, gamePath, progress, ct);
        }
        finally
        {
            // The temp zip and extracted folder are removed whether the restore succeeds, throws
            // or is cancelled.
            if (File.Exists(zipPath))   File.Delete(zipPath);
            if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true);
        }
    }

    /// <summary>
    /// Never throws. Failures come back as (false, "HTTP &lt;code&gt;") or as the exception
    /// message.
    /// </summary>
    public async Task<(bool success, string message)> DeleteCloudBackupAsync(
        BackupSnapshot snapshot, string serverUrl, string bearerToken,
        CancellationToken ct = default)
    {
        try
        {
            using var http = new HttpClient();
            http.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", bearerToken);
            http.DefaultRequestHeaders.Accept.Add(
                new MediaTypeWithQualityHeaderValue("application/json"));
            // The backup id is sent both in the query string and as a form field.
            var url  = serverUrl.TrimEnd('/') + "?action=backup_delete&backup_id=" + snapshot.Id;
            var form = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string,string>("backup_id", snapshot.Id),
            });
            var resp = await http.PostAsync(url, form, ct);
            return resp.IsSuccessStatusCode
                ? (true, "")
                : (false, $"HTTP {(int)resp.StatusCode}");
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    // ── Create ────────────────────────────────────────────────────────────────

    public async Task<BackupSnapshot> CreateBackupAsync(
        string gamePath,
        string label,
        IProgress<(string message, double percent)>? progress = null,
        CancellationToken ct = default)
    {
        // The Id is the UTC time to the second, so two backups started within the same second
        // share a folder, and the later one's files overwrite the earlier ones.
        var id      = DateTime.UtcNow.ToString("yyyyMMddHHmmss");
        var destDir = Path.Combine(_backupsDir, id);
        Directory.CreateDirectory(destDir);

        var files      = new List<string>();
        long totalBytes = 0;

        // Gather source files: DLLs (recursive, including subdirectories),
        // configs, manifest
        var pluginsDir = Path.Combine(gamePath, "BepInEx", "plugins");
        var configDir  = Path.Combine(gamePath, "BepInEx", "config");
        var manifest   = SettingsService.ManifestPath;

        var sources = new List<(string src, string rel)>();

        // Collects plugin DLLs and their .dll.old counterparts from every subfolder, keeping paths
        // relative to the game root, e.g. "BepInEx/plugins/Foo/Foo.dll".
        if (Directory.Exists(pluginsDir))
            foreach (var f in Directory.GetFiles(pluginsDir, "*.dll", SearchOption.AllDirectories)
                                       .Concat(Directory.GetFiles(pluginsDir, "*.dll.old", SearchOption.AllDirectories)))
            {
                var rel = Path.GetRelativePath(gamePath, f);
                sources.Add((f, rel));
            }

        // Only .cfg files directly in the config folder are taken; subfolders are not searched.
        if (Directory.Exists(configDir))
            foreach (var f in Directory.GetFiles(configDir, "*.cfg"))
            {
                var rel = Path.GetRelativePath(gamePath, f);
                sources.Add((f, rel));
            }

        // The manifest is stored under the fixed name installed.json at the backup root, which is
        // the exact name RestoreBackupAsync uses to route it back.
        if (File.Exists(manifest))
            sources.Add((manifest, "installed.json"));

        // Game saves
        var savesDir = GetGameSavesPath();
        if (savesDir is not null)
            foreach (var f in Directory.GetFiles(savesDir, "*", SearchOption.AllDirectories))
            {
                // Save files are prefixed with "saves" so RestoreBackupAsync can tell them apart
                // and re-root them under the saves directory.
                var rel = Path.Combine("saves", Path.GetRelativePath(savesDir, f));
                sources.Add((f, rel));
            }

        int done = 0;
        foreach (var (src, rel) in sources)
        {
            ct.ThrowIfCancellationRequested();
            var dest = Path.Combine(destDir, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            await CopyFileAsync(src, dest, ct);
            files.Add(rel);
            totalBytes += new FileInfo(dest).Length;
            // Copying takes the 0–90 range by file count: the 3rd of 10 files reports 27. The
            // final jump to 100 comes after the manifest is written.
            progress?.Report(($"Copying {Path.GetFileName(src)}", (double)(++done) / sources.Count * 90));
        }

        // Counts every relative path ending in .dll, case-insensitively; .dll.old files are not
        // counted.
        var modCount = files.Count(f => f.EndsWith(".dll", StringComparison.OrdinalIgnoreCase));
        // The default label uses local time, while CreatedAt and the Id use UTC.
        var snapshot = new BackupSnapshot
        {
            Id        = id,
            Label     = string.IsNullOrWhiteSpace(label)
                            ? $"Backup {DateTime.Now:yyyy-MM-dd HH:mm}"
                            : label,
            CreatedAt = DateTime.UtcNow,
            ModCount  = modCount,
            SizeBytes = totalBytes,
            Files     = files.ToArray(),
        };

        await File.WriteAllTextAsync(
            Path.Combine(destDir, "snapshot.json"),
            JsonSerializer.Serialize(snapshot, JsonOpts), ct);

        progress?.Report(("Done", 100));
        return snapshot;
    }

    // ── Restore ───────────────────────────────────────────────────────────────

    public async Task RestoreBackupAsync(
        BackupSnapshot snapshot,
        string gamePath,
        IProgress<(string message, double percent)>? progress = null,
        CancellationToken ct = default)
    {
        // Files are read from the folder named by snapshot.Id, so only a snapshot whose folder
        // exists under the backups directory can be restored.
        var srcDir = Path.Combine(_backupsDir, snapshot.Id);
        if (!Directory.Exists(srcDir))
            throw new DirectoryNotFoundException($"Backup not found: {snapshot.Id}");

        var manifestAppDataDir = SettingsService.AppDataDir;
        int done = 0;
        // Files listed in the snapshot but missing on disk are skipped without error.
        foreach (var rel in snapshot.Files)
        {
            ct.ThrowIfCancellationRequested();
            var src = Path.Combine(srcDir, rel);
            if (!File.Exists(src)) continue;

            string dest;
            // The manifest goes back to the app-data folder rather than the game folder.
            if (rel == "installed.json")
            {
                dest = Path.Combine(manifestAppDataDir, rel);
            }
            else if (rel.StartsWith("saves" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                     || rel.StartsWith("saves/", StringComparison.OrdinalIgnoreCase))
            {
                // Reconstruct: strip "saves/" prefix and re-root under the game saves path
                var gameSavesDir = GetGameSavesPath()
                    ?? Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                        "AppData", "LocalLow", "Baked Games", "Alaska Gold Fever", "Data");
                // Drops the first path segment, whichever separator it uses: "saves/slot1/a.sav"
                // becomes "slot1/a.sav".
                var relInSaves = rel[(rel.IndexOfAny(['/', '\\']) + 1)..];
                dest = Path.Combine(gameSavesDir, relInSaves);
            }
            else
            {
                // Everything else is restored relative to the game root, mirroring how
                // CreateBackupAsync recorded it.
                dest = Path.Combine(gamePath, rel);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            await CopyFileAsync(src, dest, ct);
            // Progress is by file count. Skipped files do not advance done, so the last report can
            // stay below 100.
            progress?.Report(($"Restoring {Path.GetFileName(rel)}", (double)(++done) / snapshot.Files.Length * 100));
        }
    }

    // ── Delete ────────────────────────────────────────────────────────────────

    public void DeleteBackup(string id)
    {
        // Recursively removes the backup folder; a missing folder is a no-op.
        var dir = Path.Combine(_backupsDir, id);
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
    }

    // ── Upload ────────────────────────────────────────────────────────────────

    public async Task<(bool success, string message)> UploadBackupAsync(
        BackupSnapshot snapshot,
        string serverUrl, string bearerToken,
        CancellationToken ct = default)
    {
        // The whole backup folder, including snapshot.json, is zipped and uploaded.
        var backupDir = Path.Combine(_backupsDir, snapshot.Id);
        if (!Directory.Exists(backupDir))
            return (false, "Backup directory not found");

        var zipPath = Path.Combine(Path.GetTempPath(), $"mm_backup_{snapshot.Id}.zip");
        try
        {
            // ZipFile.CreateFromDirectory throws if the target already exists, so a leftover zip
            // from an earlier run is removed first.
            if (File.Exists(zipPath)) File.Delete(zipPath);
            ZipFile.CreateFromDirectory(backupDir, zipPath,
                CompressionLevel.Fastest, includeBaseDirectory: false);

            using var http = new HttpClient();
            http.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", bearerToken);

            // The server receives three multipart fields: the archive as "backup", plus "label"
            // and "mod_count".
            using var content = new MultipartFormDataContent();
            await using var fs = File.OpenRead(zipPath);
            var sc = new StreamContent(fs);
            sc.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
            content.Add(sc, "backup", $"{snapshot.Id}.zip");
            content.Add(new StringContent(snapshot.Label), "label");
            content.Add(new StringContent(snapshot.ModCount.ToString()), "mod_count");

            var url  = serverUrl.TrimEnd('/') + "?action=backup_upload";
            var resp = await http.PostAsync(url, content, ct);
            if (resp.IsSuccessStatusCode)
                return (true, "");

            // Prefers an "error" string from a JSON body; an empty, missing or unparsable error
            // falls back to "HTTP <code>".
            try
            {
                using var body = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
                var msg = body.RootElement.TryGetProperty("error", out var e)
                    ? e.GetString() ?? "" : "";
                return (false, msg.Length > 0 ? msg : $"HTTP {(int)resp.StatusCode}");
            }
            catch { return (false, $"HTTP {(int)resp.StatusCode}"); }
        }
        catch (Exception ex) { return (false, ex.Message); }
        finally
        {
            // By this point the file stream declared in the try block has been disposed, so the
            // temp zip can be deleted after success or failure.
            if (File.Exists(zipPath)) File.Delete(zipPath);
        }
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private static bool IsDirectChild(string baseDir, string path)
    {
        // Both paths are made absolute so ".." segments are resolved. The path counts as a direct
        // child only when its parent folder equals the base folder, compared case-sensitively:
        // "/tmp/a.zip" against "/tmp/" matches, but "/tmp/x/a.zip" does not.
        var parent = Path.GetDirectoryName(Path.GetFullPath(path));
        var root   = Path.TrimEndingDirectorySeparator(Path.GetFullPath(baseDir));
        return parent is not null && string.Equals(parent, root, StringComparison.Ordinal);
    }

    /// <summary>
    /// FileMode.Create overwrites an existing destination. FileShare.Read lets other processes keep
    /// reading the source during the copy.
    /// </summary>
    private static async Task CopyFileAsync(string src, string dest, CancellationToken ct)
    {
        await using var srcStream  = new FileStream(src,  FileMode.Open,   FileAccess.Read,  FileShare.Read,  81920, true);
        await using var destStream = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None,  81920, true);
        await srcStream.CopyToAsync(destStream, ct);
    }
}
