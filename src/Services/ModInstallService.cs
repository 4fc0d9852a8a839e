using System.IO.Compression;
using System.Net.Http.Headers;
using ModManager.Models;

namespace ModManager.Services;

/// <summary>
/// Downloads mods into the plugins folder and removes them again, keeping the installed-mod
/// manifest in step.
/// </summary>
public class ModInstallService
{
    private readonly SettingsService _settingsService;

    public ModInstallService(SettingsService settingsService)
    {
        _settingsService = settingsService;
    }

    /// <summary>
    /// A zip download is extracted into the plugins folder; any other file is saved there as the
    /// mod's FileName. Progress runs from 0 to 1 when the server sends a Content-Length.
    /// </summary>
    public async Task InstallModAsync(ModInfo mod, string pluginsPath, IProgress<double>? progress,
        CancellationToken ct, string? token)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        if (!string.IsNullOrEmpty(token))
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var resp = await http.GetAsync(mod.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();

        var tempFile = Path.GetTempFileName();
        try
        {
            var total = resp.Content.Headers.ContentLength ?? 0;
            await using (var net = await resp.Content.ReadAsStreamAsync(ct))
            await using (var file = File.Create(tempFile))
            {
                var buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await net.ReadAsync(buffer, ct)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read), ct);
                    done += read;
                    if (total > 0) progress?.Report((double)done / total);
                }
            }

            Directory.CreateDirectory(pluginsPath);
            string[] files;
            if (IsZip(tempFile))
            {
                using var zip = ZipFile.OpenRead(tempFile);
                files = zip.Entries.Where(e => !string.IsNullOrEmpty(e.Name)).Select(e => e.FullName).ToArray();
                zip.ExtractToDirectory(pluginsPath, overwriteFiles: true);
            }
            else
            {
                File.Copy(tempFile, Path.Combine(pluginsPath, mod.FileName), overwrite: true);
                files = [mod.FileName];
            }

            // The new entry replaces any earlier one for the same mod.
            var manifest = _settingsService.LoadManifest();
            manifest.Mods = manifest.Mods.Where(m => m.ModId != mod.Id)
                .Append(new InstalledMod
                {
                    ModId = mod.Id,
                    Name = mod.Name,
                    FileName = mod.FileName,
                    Version = mod.Version,
                    InstalledAt = DateTime.UtcNow,
                    ExtractedFiles = files,
                })
                .ToArray();
            _settingsService.SaveManifest(manifest);
        }
        finally
        {
            File.Delete(tempFile);
        }
    }

    /// <summary>
    /// Deletes the entry's files, enabled or disabled (".old"), then the entry. Local mods carry id
    /// 0, so they are found by their FileName.
    /// </summary>
    public void UninstallMod(ModInfo mod, string pluginsPath)
    {
        var manifest = _settingsService.LoadManifest();
        var entry = manifest.Mods.FirstOrDefault(m => mod.Id != 0
            ? m.ModId == mod.Id
            : m.ModId == 0 && string.Equals(m.FileName, mod.FileName, StringComparison.OrdinalIgnoreCase));
        if (entry is null) return;

        var files = entry.ExtractedFiles is { Length: > 0 } ? entry.ExtractedFiles : [entry.FileName];
        foreach (var rel in files)
        {
            var full = Path.Combine(pluginsPath, rel.Replace('\\', '/'));
            File.Delete(full);
            File.Delete(full + ".old");
        }

        manifest.Mods = manifest.Mods.Where(m => m != entry).ToArray();
        _settingsService.SaveManifest(manifest);
    }

    private static bool IsZip(string path)
    {
        Span<byte> magic = stackalloc byte[4];
        using var fs = File.OpenRead(path);
        return fs.Read(magic) == 4 && magic[0] == 'P' && magic[1] == 'K' && magic[2] == 3 && magic[3] == 4;
    }
}
