/*
 * Tests config editing both through the main view model's Configs page and directly on
 * ConfigEditorService. MapsConfig is the sample .cfg, with sections, "##" and "#" comment lines, a
 * key with no comment and a key with an empty value. GameWithConfigs writes it, along with a
 * second small file, into a new game's BepInEx/config folder. The parse test saves edited values
 * and compares the file line by line, showing that only the values changed.
 */
using Avalonia.Headless.XUnit;
using ModManager.Models;
using ModManager.Services;

namespace ModManager.Tests;

public class ConfigTests
{
    private const string MapsConfig = """
        ## Settings file was created by plugin Better Maps v1.3.0

        [General]

        ## Title shown above the map
        # Setting type: String
        MapTitle = My Gold Map
        ShowMinimap = true

        [Markers]
        # Default value:
        ClaimNote =
        """;

    private static string GameWithConfigs()
    {
        var game = TestEnvironment.NewGameFolder();
        var config = Directory.CreateDirectory(Path.Combine(game, "BepInEx", "config")).FullName;
        File.WriteAllText(Path.Combine(config, "maps.cfg"), MapsConfig);
        // A second file, so the order in which files are listed can be checked.
        File.WriteAllText(Path.Combine(config, "BepInEx.cfg"), "[Logging]\nEnabled = false\n");
        return game;
    }

    [AvaloniaFact]
    public void Configs_are_listed_picked_edited_and_saved_and_none_are_listed_without_a_game_folder()
    {
        TestEnvironment.NewProfile();
        var vm = TestEnvironment.MainViewModel(new AppSettings { GamePath = GameWithConfigs(), FirstRun = false });
        vm.NavigateCommand.Execute("Configs");
        Assert.Equal(["BepInEx.cfg", "maps.cfg"], vm.ConfigFiles.Select(f => f.DisplayName));

        // Index 1 is maps.cfg, given the order just asserted.
        vm.SelectConfigFileCommand.Execute(vm.ConfigFiles[1]);
        Assert.Equal(["General", "Markers"], vm.ConfigSections.Select(s => s.Name));
        // The first entry of General is MapTitle.
        vm.ConfigSections[0].Entries[0].Value = "The Big Map";
        vm.SaveConfigCommand.Execute(null);

        // Reselecting the file after the save must show the new value and the save's status text.
        vm.SelectConfigFileCommand.Execute(vm.ConfigFiles[1]);
        Assert.Equal("The Big Map", vm.ConfigSections[0].Entries[0].Value);
        Assert.Equal("Saved maps.cfg", vm.StatusText);

        // With no GamePath at all, the Configs page lists nothing.
        var empty = TestEnvironment.MainViewModel(new AppSettings { FirstRun = false });
        empty.NavigateCommand.Execute("Configs");
        Assert.Empty(empty.ConfigFiles);
    }

    [Fact]
    public void Parse_keeps_comments_and_empty_values_per_section_and_save_changes_only_values()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "maps.cfg");
        File.WriteAllText(path, MapsConfig);
        var service = new ConfigEditorService();

        var sections = service.ParseConfig(path);
        var title = sections[0].Entries[0];
        Assert.Equal(("MapTitle", "My Gold Map"), (title.Key, title.Value));
        // Comment lines directly above a key stay with that key, in file order.
        Assert.Equal(["## Title shown above the map", "# Setting type: String"], title.Comments);
        // ShowMinimap follows MapTitle with no comment in between, so it gets none.
        Assert.Empty(sections[0].Entries[1].Comments);
        var note = sections[1].Entries.Single();
        // "ClaimNote =" parses to an empty value, and "# Default value:" stays its comment.
        Assert.Equal(("ClaimNote", "", "# Default value:"), (note.Key, note.Value, note.Comments.Single()));

        note.Value = "rich vein";
        // A value that itself holds " = " checks that only the first equals sign splits key from
        // value, and that such a value round-trips.
        title.Value = "A = B";
        service.SaveConfig(path, sections);
        // The expected text is the original with just the two values changed; headers, blank lines
        // and comments are written back as they were.
        var expected = MapsConfig.Replace("ClaimNote =", "ClaimNote = rich vein").Replace("= My Gold Map", "= A = B");
        Assert.Equal(expected.Split('\n'), File.ReadAllLines(path));
        Assert.Equal("A = B", service.ParseConfig(path)[0].Entries[0].Value);
    }
}
