/*
 * Tests the main window view model against a StandIn copy of the sample mod site. They cover
 * refreshing and filtering the catalogue, installing with requirements, updating, toggling and
 * deleting, the offline fallbacks, game selection, and syncing the manifest with the plugins
 * folder. Each test calls Start for a fresh profile and game folder, then usually runs
 * RefreshCommand before acting on the listed mods. Results are checked in view model state and on
 * disk, through the plugins folder and a new SettingsService reading the saved manifest.
 * WritePlugin builds real assemblies carrying a BepInPlugin attribute, so a DLL dropped in by hand
 * has a name and version to read.
 */
using System.Reflection;
using System.Reflection.Emit;
using Avalonia.Headless.XUnit;
using ModManager.Models;
using ModManager.Services;
using ModManager.ViewModels;

namespace ModManager.Tests;

public class CatalogueTests
{
    /// <summary>
    /// Builds a view model whose settings point at a new game folder and the given server, with
    /// FirstRun false and game 1 selected. It returns the BepInEx plugins path where installs land;
    /// autoInstallModId is passed straight to the view model.
    /// </summary>
    private static (MainWindowViewModel vm, string plugins) Start(StandIn server, int? autoInstallModId = null)
    {
        // A fresh profile per test means the manifest and settings read back later are this test's
        // own, not left over from an earlier one.
        TestEnvironment.NewProfile();
        var game = TestEnvironment.NewGameFolder();
        var vm = TestEnvironment.MainViewModel(
            new AppSettings { GamePath = game, ServerUrl = server.Url, FirstRun = false, SelectedGameId = 1 }, autoInstallModId);
        return (vm, Path.Combine(game, "BepInEx", "plugins"));
    }

    /// <summary>
    /// Looks mods up by display name; Single throws if the name is missing or listed twice, so each
    /// lookup also checks the mod appears once.
    /// </summary>
    private static ModItemViewModel Mod(MainWindowViewModel vm, string name) => vm.Mods.Single(m => m.Name == name);

    [AvaloniaFact]
    public async Task Refresh_lists_the_servers_mods_and_the_filter_narrows_them()
    {
        await using var server = await StandIn.StartAsync();
        var (vm, _) = Start(server);
        await vm.RefreshCommand.ExecuteAsync(null);

        // The sample server data holds exactly these two mods, listed in this order when no filter
        // is set.
        Assert.Equal(["Better Maps", "Core Library"], vm.FilteredMods.Select(m => m.Name));
        // Neither name contains "minimap", so Better Maps must be matched on some other field of
        // the mod.
        vm.FilterText = "minimap";
        Assert.Equal(["Better Maps"], vm.FilteredMods.Select(m => m.Name));
        var details = vm.FilteredMods[0];
        // Requirements names the required mod, and the scan link is built from the download's file
        // name.
        Assert.Equal(("Core Library", "https://www.virustotal.com/gui/search/BetterMaps.zip"), (details.Requirements, details.VirusTotalUrl));
    }

    [AvaloniaFact]
    public async Task Install_puts_the_requirement_first_then_a_raised_version_is_offered_and_installed()
    {
        await using var server = await StandIn.StartAsync();
        var (vm, plugins) = Start(server);
        await vm.RefreshCommand.ExecuteAsync(null);

        var raised = new List<string?>();
        // Records every property change of the mod during the install, so the order of the last
        // notifications can be checked below.
        Mod(vm, "Better Maps").PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        await vm.InstallModCommand.ExecuteAsync(Mod(vm, "Better Maps"));
        // The progress bar hides when the work ends, after the last message.
        Assert.True(raised.LastIndexOf(nameof(ModItemViewModel.ShowProgress)) > raised.LastIndexOf(nameof(ModItemViewModel.StatusMessage)));
        // Core Library, the requirement, lands directly in plugins, while Better Maps keeps its
        // own folder.
        Assert.True(File.Exists(Path.Combine(plugins, "CoreLibrary.dll")));
        Assert.True(File.Exists(Path.Combine(plugins, "BetterMaps", "BetterMaps.dll")));
        // The manifest order, id 1 then id 2, shows the requirement was installed before the mod
        // that needs it.
        Assert.Equal([1, 2], new SettingsService().LoadManifest().Mods.Select(m => m.ModId));
        Assert.Equal(["Installed", "Installed"], vm.Mods.Select(m => m.StatusLabel));

        var mods = Path.Combine(server.DataDir, "mods.json");
        // Raising the version in the server's copy of mods.json, not in the manifest, makes the
        // installed 1.2.0 outdated at the next refresh.
        File.WriteAllText(mods, File.ReadAllText(mods).Replace("\"1.2.0\"", "\"1.3.0\""));
        await vm.RefreshCommand.ExecuteAsync(null);
        Assert.Equal(["Better Maps"], vm.UpdateMods.Select(m => m.Name));
        Assert.Equal("Update Available", Mod(vm, "Better Maps").StatusLabel);

        // Installing every pending update empties UpdateMods and writes the server's version into
        // the manifest entry.
        await vm.InstallAllUpdatesCommand.ExecuteAsync(null);
        Assert.Empty(vm.UpdateMods);
        Assert.Equal("1.3.0", new SettingsService().LoadManifest().Mods.Single(m => m.ModId == 2).Version);

        // A disabled mod from a zip stays one library entry, with the version its DLL carries.
        WritePlugin(Path.Combine(plugins, "BetterMaps", "BetterMaps.dll"), Path.Combine(plugins, "..", "core"), "Better Maps", "1.3.1");
        // Toggling off renames the DLL with a .old suffix, as the hand-made plugin test shows, so
        // the refresh below must still match the renamed file to the Better Maps entry.
        vm.ToggleModCommand.Execute(Mod(vm, "Better Maps"));
        await vm.RefreshCommand.ExecuteAsync(null);
        // Two entries are Core Library and Better Maps; a third would mean the disabled file was
        // counted as a separate plugin.
        Assert.Equal(2, vm.LibraryMods.Count());
        // The version shown comes from the DLL's attribute, 1.3.1, not from the manifest's 1.3.0.
        Assert.Equal("1.3.1", Mod(vm, "Better Maps").InstalledVersion);
    }

    [AvaloniaFact]
    public async Task A_mod_named_at_start_installs_after_the_first_refresh()
    {
        await using var server = await StandIn.StartAsync();
        // Mod id 1 is Core Library in the sample data; the first refresh both installs it and
        // selects it.
        var (vm, plugins) = Start(server, autoInstallModId: 1);
        await vm.RefreshCommand.ExecuteAsync(null);
        Assert.True(File.Exists(Path.Combine(plugins, "CoreLibrary.dll")));
        Assert.Equal("Core Library", vm.SelectedMod?.Name);

        // The refresh after the delete checks the file is not put back.
        vm.DeleteModCommand.Execute(Mod(vm, "Core Library"));
        await vm.RefreshCommand.ExecuteAsync(null);
        Assert.False(File.Exists(Path.Combine(plugins, "CoreLibrary.dll")));
    }

    [AvaloniaFact]
    public async Task Without_the_server_the_cached_list_shows_offline_and_with_no_cache_the_error_shows()
    {
        // No await using: the server is disposed partway through to cut the connection.
        var server = await StandIn.StartAsync();
        var (vm, _) = Start(server);
        // This refresh, while the server is up, fills the cache that the offline refresh falls
        // back on.
        await vm.RefreshCommand.ExecuteAsync(null);
        await server.DisposeAsync();

        await vm.RefreshCommand.ExecuteAsync(null);
        Assert.True(vm.IsOffline);
        Assert.StartsWith("No connection — showing cached mod list", vm.OfflineBannerText);
        // Both mods from the earlier refresh are still listed while offline.
        Assert.Equal(2, vm.Mods.Count);

        // A second view model on a new profile with the same dead URL has no cached list, so it
        // must show an error and list nothing.
        var (fresh, _) = Start(server);
        await fresh.RefreshCommand.ExecuteAsync(null);
        Assert.True(fresh.HasError);
        Assert.Empty(fresh.Mods);
    }

    [AvaloniaFact]
    public async Task A_plugin_put_in_by_hand_is_listed_toggled_deleted_and_its_folder_opened()
    {
        await using var server = await StandIn.StartAsync();
        var (vm, plugins) = Start(server);
        // The plugin sits in its own subfolder, one level below plugins.
        var dll = Path.Combine(plugins, "HandPlugin", "HandPlugin.dll");
        // The BepInEx.dll holding the attribute type goes to BepInEx/core, the folder beside
        // plugins.
        WritePlugin(dll, Path.Combine(plugins, "..", "core"), "Hand Made Plugin", "3.4.5");
        await vm.RefreshCommand.ExecuteAsync(null);

        var local = vm.LibraryMods.Single();
        // Name and version are read from the DLL's BepInPlugin attribute, since the server does
        // not list this plugin.
        Assert.Equal(("Hand Made Plugin", "3.4.5", true), (local.Name, local.InstalledVersion, local.IsEnabled));
        vm.ToggleModCommand.Execute(local);
        // Disabling renames the file with a .old suffix; enabling below renames it back.
        Assert.True(File.Exists(dll + ".old") && !File.Exists(dll));
        await vm.RefreshCommand.ExecuteAsync(null);
        Assert.False(vm.LibraryMods.Single().IsEnabled);
        vm.ToggleModCommand.Execute(vm.LibraryMods.Single());
        Assert.True(File.Exists(dll));

        // After deleting a hand-made plugin, neither the library nor the manifest has an entry for
        // it.
        vm.DeleteModCommand.Execute(vm.LibraryMods.Single());
        Assert.False(File.Exists(dll));
        Assert.Empty(vm.LibraryMods);
        Assert.Empty(new SettingsService().LoadManifest().Mods);

        // The folder goes to the xdg-open script that TestEnvironment puts on PATH, which logs
        // each address; WasOpened polls that log because the script runs as a separate process.
        vm.OpenPluginsFolderCommand.Execute(null);
        Assert.True(TestEnvironment.WasOpened(plugins));
    }

    [AvaloniaFact]
    public async Task Games_are_listed_with_the_saved_one_marked_and_a_click_saves_another()
    {
        // Disposed partway through below, to check the game list's offline fallback.
        var server = await StandIn.StartAsync();
        var (vm, _) = Start(server);
        // LoadGames navigates away and back to GameSelect, then waits until IsLoadingGames clears.
        await LoadGames(vm);
        Assert.Equal(["Alaska Gold Fever", "Example Game"], vm.AvailableGames.Select(g => g.Game.Name));
        // Start saved SelectedGameId 1, and the next lines show the second game has id 2, so the
        // first entry is the one marked.
        Assert.True(vm.AvailableGames[0].IsSelected);

        // Selecting writes the new id straight into saved settings and unmarks the previous game.
        vm.SelectGameCommand.Execute(vm.AvailableGames[1]);
        Assert.Equal(2, new SettingsService().Load().SelectedGameId);
        Assert.False(vm.AvailableGames[0].IsSelected);

        await server.DisposeAsync();
        await LoadGames(vm);
        Assert.Equal(2, vm.AvailableGames.Count);
        // With the server gone, the same two games still come back, with a message that they are
        // cached.
        Assert.StartsWith("Offline — showing cached game list", vm.GamesErrorText);
    }

    [AvaloniaFact]
    public async Task Sync_adopts_a_matching_dll_drops_an_entry_whose_files_are_gone_and_unlists_a_mod_no_longer_served()
    {
        await using var server = await StandIn.StartAsync();
        var (vm, plugins) = Start(server);
        // A disabled DLL whose name matches Core Library with the space replaced by an underscore;
        // sync is expected to adopt it as mod 1.
        File.WriteAllText(Path.Combine(plugins, "Core_Library.dll.old"), "by hand, disabled");
        // The DLL of a manifest entry whose id, 9, the server does not serve.
        File.WriteAllText(Path.Combine(plugins, "Retired.dll"), "old mod");
        // Better Maps is recorded with a file that was never written, so sync should drop its
        // entry.
        new SettingsService().SaveManifest(new InstalledModManifest
        {
            Mods =
            [
                new InstalledMod { ModId = 2, Name = "Better Maps", Version = "1.2.0", ExtractedFiles = ["BetterMaps/BetterMaps.dll"] },
                new InstalledMod { ModId = 9, Name = "Retired", FileName = "Retired.dll", Version = "0.9", ExtractedFiles = ["Retired.dll"] },
            ]
        });
        await vm.RefreshCommand.ExecuteAsync(null);

        var manifest = new SettingsService().LoadManifest().Mods;
        // The adopted entry records the file name without the .old suffix.
        Assert.Equal(["Core_Library.dll"], manifest.Single(m => m.ModId == 1).ExtractedFiles!);
        Assert.DoesNotContain(manifest, m => m.ModId == 2);
        // The unserved entry is kept but marked unlisted, with its id reset to 0.
        Assert.True(manifest.Single(m => m.Name == "Retired") is { ModId: 0, IsUnlisted: true });
        Assert.Equal("Installed", Mod(vm, "Retired").StatusLabel);
        // The adopted DLL is disabled, so the next sync lists it once, as disabled.
        await vm.RefreshCommand.ExecuteAsync(null);
        // The two entries are Core Library and Retired, and Core Library shows as disabled.
        Assert.Equal((2, false), (vm.LibraryMods.Count(), Mod(vm, "Core Library").IsEnabled));
    }

    [Fact]
    public void Versions_compare_numerically_else_any_difference_counts_and_unlisted_never_update()
    {
        // Builds a view model from a server entry and an installed entry holding only versions, so
        // the status depends on them alone.
        static ModStatus StatusOf(string server, string installed, bool unlisted = false) =>
            new ModItemViewModel(new ModInfo { Version = server }, new InstalledMod { Version = installed, IsUnlisted = unlisted }).Status;

        // Versions compare part by part as numbers: 10 beats 2, although as text "1.10" sorts
        // before "1.2".
        Assert.Equal(ModStatus.UpdateAvailable, StatusOf("1.10", "1.2"));
        Assert.Equal(ModStatus.Installed, StatusOf("1.2", "1.10"));
        // Text versions that are not numbers report an update whenever they differ.
        Assert.Equal(ModStatus.UpdateAvailable, StatusOf("beta", "alpha"));
        // Case is ignored when text versions are compared, so these count as equal.
        Assert.Equal(ModStatus.Installed, StatusOf("Beta", "beta"));
        // An unlisted mod never reports an update, even when the server's version is higher.
        Assert.Equal(ModStatus.Installed, StatusOf("2.0", "1.0", unlisted: true));
    }

    private static async Task LoadGames(MainWindowViewModel vm)
    {
        // Passing through Browse first makes every call a fresh arrival at GameSelect, which the
        // second call in the games test relies on to reload.
        vm.NavigateCommand.Execute("Browse");
        vm.NavigateCommand.Execute("GameSelect");
        while (vm.IsLoadingGames) await Task.Delay(20);
    }

    /// <summary>
    /// Writes a plugin DLL whose type carries a [BepInPlugin(guid, name, version)] attribute, the
    /// attribute's type lying in BepInEx.dll in the core folder.
    /// </summary>
    private static void WritePlugin(string path, string coreDir, string name, string version)
    {
        // First a BepInEx assembly with a public BepInPlugin attribute type is saved to the core
        // folder, so the plugin's reference to that attribute can be resolved when the DLL is
        // read.
        var bepInEx = new PersistedAssemblyBuilder(new AssemblyName("BepInEx"), typeof(object).Assembly);
        var attribute = bepInEx.DefineDynamicModule("BepInEx").DefineType("BepInPlugin", TypeAttributes.Public, typeof(Attribute));
        // The constructor takes guid, name and version strings but only calls the base
        // constructor; the strings matter only as attribute arguments kept in the plugin's
        // metadata.
        var ctor = attribute.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard, [typeof(string), typeof(string), typeof(string)]);
        var il = ctor.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        // Attribute's parameterless constructor is protected, hence the NonPublic lookup.
        il.Emit(OpCodes.Call, typeof(Attribute).GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance, Type.EmptyTypes)!);
        il.Emit(OpCodes.Ret);
        attribute.CreateType();
        bepInEx.Save(Path.Combine(Directory.CreateDirectory(coreDir).FullName, "BepInEx.dll"));
        // The plugin assembly is named after the file, and its one type carries the attribute with
        // the given name and version under a fixed guid.
        var assembly = new PersistedAssemblyBuilder(new AssemblyName(Path.GetFileNameWithoutExtension(path)), typeof(object).Assembly);
        var module = assembly.DefineDynamicModule("Plugin");
        var plugin = module.DefineType("Plugin", TypeAttributes.Public);
        plugin.SetCustomAttribute(new CustomAttributeBuilder(ctor, ["test.plugin", name, version]));
        plugin.CreateType();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        assembly.Save(path);
    }
}
