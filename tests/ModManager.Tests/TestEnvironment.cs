using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using ModManager.Models;
using ModManager.Services;
using ModManager.ViewModels;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(ModManager.Tests.TestEnvironment))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ModManager.Tests;

/// <summary>
/// Runs the tests away from the user's own settings: a temporary HOME and XDG_CONFIG_HOME, and an
/// xdg-open on PATH that fetches http addresses (as a browser would) and logs every address.
/// </summary>
public static class TestEnvironment
{
    public static readonly string Root = Directory.CreateTempSubdirectory("mm-tests-").FullName;
    private static string OpenedLog => Path.Combine(Root, "opened.log");

    /// <summary>
    /// Whether the desktop was handed this address within a few seconds (xdg-open runs apart).
    /// </summary>
    public static bool WasOpened(string address)
    {
        for (var i = 0; i < 100; i++, Thread.Sleep(50))
            if (File.Exists(OpenedLog) && File.ReadLines(OpenedLog).Contains(address)) return true;
        return false;
    }

    [ModuleInitializer, System.Runtime.Versioning.SupportedOSPlatform("linux")]
    internal static void Init()
    {
        var bin = Directory.CreateDirectory(Path.Combine(Root, "bin")).FullName;
        var script = Path.Combine(bin, "xdg-open");
        File.WriteAllText(script,
            $"#!/bin/sh\necho \"$1\" >> '{OpenedLog}'\ncase \"$1\" in http*) curl -sL \"$1\" > /dev/null ;; esac\n");
        File.SetUnixFileMode(script, (UnixFileMode)0b111_101_101);
        Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
        NewProfile();
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>
    /// A new, empty settings folder, so each test starts as a first run.
    /// </summary>
    public static void NewProfile()
    {
        var home = Directory.CreateTempSubdirectory("home-").FullName;
        Directory.CreateDirectory(Path.Combine(home, ".config"));
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
    }

    /// <summary>
    /// A game folder with an empty BepInEx/plugins folder.
    /// </summary>
    public static string NewGameFolder()
    {
        var game = Directory.CreateTempSubdirectory("game-").FullName;
        Directory.CreateDirectory(Path.Combine(game, "BepInEx", "plugins"));
        return game;
    }

    /// <summary>
    /// The main window's view model joined to the real services, as the start joins them.
    /// </summary>
    public static MainWindowViewModel MainViewModel(AppSettings settings, int? autoInstallModId = null)
    {
        var settingsService = new SettingsService();
        return new MainWindowViewModel(settingsService, new ModServerService(), new ModInstallService(settingsService),
            new GameLauncherService(), new DiscordAuthService(settingsService), new BackupService(),
            new ConfigEditorService(), new CacheService(), settings, autoInstallModId);
    }

    /// <summary>
    /// Runs the UI thread's posted work, as the window's dispatcher would between events.
    /// </summary>
    public static void Pump() => Dispatcher.UIThread.RunJobs();
}
