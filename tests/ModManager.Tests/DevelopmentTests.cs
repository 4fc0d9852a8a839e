/*
 * Drives the main view model's Development page. NewProject writes small SDK-style class-library
 * projects into source roots, and Start turns on developer mode pointing at them. The build test
 * builds these projects for real, so the one with uncompilable text really fails; it uses an
 * unreachable server URL because building never contacts the server. The publish test stands in a
 * finished build by writing the zip itself, then runs against StandIn, checking the id and sign-in
 * before the upload succeeds.
 */
using System.IO.Compression;
using Avalonia.Headless.XUnit;
using ModManager.Models;
using ModManager.Services;
using ModManager.ViewModels;

namespace ModManager.Tests;

public class DevelopmentTests
{
    /// <summary>
    /// A class-library project with a version and a [BepInPlugin] version string, in its own folder
    /// under the source root; extra source code is added to Plugin.cs.
    /// </summary>
    private static string NewProject(string root, string name, string extraCode = "")
    {
        // Each project gets its own folder named after it, with the .csproj and Plugin.cs inside.
        var dir = Directory.CreateDirectory(Path.Combine(root, name)).FullName;
        // Version 1.0.0 is the starting value that Build replaces with the version set on the mod.
        File.WriteAllText(Path.Combine(dir, name + ".csproj"), """
            <Project Sdk="Microsoft.NET.Sdk">
              <PropertyGroup>
                <TargetFramework>net10.0</TargetFramework>
                <Version>1.0.0</Version>
              </PropertyGroup>
            </Project>
            """);
        // BepInPlugin is declared in the project itself, so the project builds without a BepInEx
        // reference. Its third argument is the version string Build rewrites. extraCode is
        // appended at the end, so text that is not code breaks the build.
        File.WriteAllText(Path.Combine(dir, "Plugin.cs"), $$"""
            public class BepInPlugin(string guid, string name, string version) : System.Attribute { }
            [BepInPlugin("com.example.{{name}}", "{{name}}", "1.0.0")]
            public class Plugin { }
            {{extraCode}}
            """);
        return dir;
    }

    /// <summary>
    /// Turns on developer mode with a main source root and any extra roots, then opens Development
    /// so SourceMods is filled.
    /// </summary>
    private static (MainWindowViewModel vm, string plugins) Start(string serverUrl, string sourceRoot, params string[] extraRoots)
    {
        TestEnvironment.NewProfile();
        var game = TestEnvironment.NewGameFolder();
        var vm = TestEnvironment.MainViewModel(new AppSettings
        {
            GamePath = game, ServerUrl = serverUrl, FirstRun = false,
            DeveloperMode = true, ModSourceRoot = sourceRoot, ExtraSourceRoots = [.. extraRoots],
        });
        vm.NavigateCommand.Execute("Development");
        return (vm, Path.Combine(game, "BepInEx", "plugins"));
    }

    [AvaloniaFact]
    public async Task Build_writes_the_version_then_installs_and_packages_the_dll_and_a_broken_project_fails()
    {
        var root = Directory.CreateTempSubdirectory("sources-").FullName;
        var extra = Directory.CreateTempSubdirectory("extra-").FullName;
        var project = NewProject(root, "Markers");
        NewProject(extra, "Broken", "this does not compile");
        // Loopback port 1: no server is reached while building.
        var (vm, plugins) = Start("http://127.0.0.1:1/index.php", root, extra);
        // The two directories are the main and the extra root; the two mods are one project in
        // each.
        Assert.Equal("2 directories  ·  2 mods", vm.DevSourceSummary);
        // Each source mod names its root by the folder's last path part.
        Assert.Equal([Path.GetFileName(root), Path.GetFileName(extra)], vm.SourceMods.Select(m => m.SourceRoot));

        var mod = vm.SourceMods[0];
        // The version set here is written into both the .csproj and the attribute before building.
        mod.Version = "1.4.2";
        await vm.BuildModCommand.ExecuteAsync(mod);
        Assert.Equal(("Built v1.4.2 ✓", true), (mod.Status, mod.IsReadyToUpload));
        Assert.Contains("<Version>1.4.2</Version>", File.ReadAllText(Path.Combine(project, "Markers.csproj")));
        Assert.Contains("\"Markers\", \"1.4.2\")]", File.ReadAllText(Path.Combine(project, "Plugin.cs")));
        // The built DLL lands directly in plugins, not in a subfolder.
        Assert.True(File.Exists(Path.Combine(plugins, "Markers.dll")));
        using (var package = ZipFile.OpenRead(mod.PackagedZipPath))
            Assert.Equal(["Markers.dll"], package.Entries.Select(e => e.FullName));
        Assert.Contains("✓ Build succeeded", vm.BuildOutput);

        var broken = vm.SourceMods[1];
        await vm.BuildModCommand.ExecuteAsync(broken);
        // A failed build is not offered for upload.
        Assert.Equal(("Build Failed", false), (broken.Status, broken.IsReadyToUpload));
        vm.ClearBuildLogCommand.Execute(null);
        Assert.Equal("", vm.BuildOutput);
    }

    [AvaloniaFact]
    public async Task Publishing_needs_a_numeric_id_and_a_sign_in_then_raises_the_sites_version()
    {
        await using var server = await StandIn.StartAsync();
        var root = Directory.CreateTempSubdirectory("sources-").FullName;
        var project = NewProject(root, "Markers");
        var (vm, _) = Start(server.Url, root);
        var mod = vm.SourceMods.Single();
        // Stands for a finished build: the package that Build leaves behind.
        mod.PackagedZipPath = Path.Combine(root, "Markers_1.1.0.zip");
        using (var zip = ZipFile.Open(mod.PackagedZipPath, ZipArchiveMode.Create))
            zip.CreateEntry("Markers.dll");
        mod.Version = "1.1.0";
        vm.OpenUploadPanelCommand.Execute(mod);
        vm.UploadChangelog = "Faster markers";

        // An empty id and a non-numeric one are both rejected with the same message.
        foreach (var id in new[] { "", "two" })
        {
            vm.UploadSiteModIdText = id;
            await vm.UploadModVersionCommand.ExecuteAsync(null);
            Assert.Equal("✗ Enter a valid numeric Mod ID", vm.UploadStatusText);
        }
        // A valid id gets past the id check, and sign-in is checked next.
        vm.UploadSiteModIdText = "1";
        await vm.UploadModVersionCommand.ExecuteAsync(null);
        Assert.Equal("✗ Not logged in — sign in via the account tab first", vm.UploadStatusText);

        await vm.LoginWithDiscordCommand.ExecuteAsync(null);
        await vm.UploadModVersionCommand.ExecuteAsync(null);
        Assert.Equal("✓ v1.1.0 published!", vm.UploadStatusText);
        // Reloading the source mods picks up the site id recorded by the publish, with
        // .modmanager.json now beside the project.
        vm.LoadSourceModsCommand.Execute(null);
        Assert.Equal(1, vm.SourceMods.Single().SiteModId);
        Assert.True(File.Exists(Path.Combine(project, ".modmanager.json")));

        // Reading the site's list back shows the server itself holds the new version and
        // changelog.
        var site = (await new ModServerService().FetchModsAsync(server.Url, null)).Mods.Single(m => m.Id == 1);
        Assert.Equal(("1.1.0", "Faster markers"), (site.Version, site.Changelog));
    }
}
