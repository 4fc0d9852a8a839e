using ModManager.Models;

namespace ModManager.Services;

/// <summary>
/// Lists, reads and writes the game's BepInEx .cfg files: "[Section]" headers, "#" comment lines
/// and "Key = Value" entries.
/// </summary>
public class ConfigEditorService
{
    public List<ModConfigFile> ListConfigFiles(string gamePath)
    {
        var dir = Path.Combine(gamePath, "BepInEx", "config");
        if (!Directory.Exists(dir)) return [];
        return Directory.GetFiles(dir, "*.cfg").Order()
            .Select(f => new ModConfigFile { FullPath = f, DisplayName = Path.GetFileName(f) })
            .ToList();
    }

    /// <summary>
    /// Comment lines go to the entry that follows them; comments before a section header belong to
    /// no entry.
    /// </summary>
    public List<ConfigSection> ParseConfig(string path)
    {
        var sections = new List<ConfigSection>();
        ConfigSection? current = null;
        var comments = new List<string>();
        foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
        {
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                current = new ConfigSection { Name = line[1..^1] };
                sections.Add(current);
                comments.Clear();
            }
            else if (line.StartsWith('#'))
            {
                comments.Add(line);
            }
            else if (TrySplitEntry(line, out var key, out var value))
            {
                if (current is null)
                {
                    current = new ConfigSection();
                    sections.Add(current);
                }
                current.Entries.Add(new ConfigEntry { Key = key, Value = value, Comments = comments.ToArray() });
                comments.Clear();
            }
        }
        return sections;
    }

    /// <summary>
    /// Rewrites only the value of each entry line; headers, comments, blank lines and entries not
    /// in the sections stay as they are in the file.
    /// </summary>
    public void SaveConfig(string path, List<ConfigSection> sections)
    {
        var lines = File.ReadAllLines(path);
        var section = "";
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i].Trim();
            if (line.StartsWith('[') && line.EndsWith(']'))
                section = line[1..^1];
            else if (!line.StartsWith('#') && TrySplitEntry(line, out var key, out _))
            {
                var entry = sections.FirstOrDefault(s => s.Name == section)?.Entries.FirstOrDefault(e => e.Key == key);
                if (entry is not null) lines[i] = $"{key} = {entry.Value}";
            }
        }
        File.WriteAllLines(path, lines);
    }

    private static bool TrySplitEntry(string line, out string key, out string value)
    {
        var eq = line.IndexOf('=');
        key = eq > 0 ? line[..eq].Trim() : "";
        value = eq > 0 ? line[(eq + 1)..].Trim() : "";
        return eq > 0;
    }
}
