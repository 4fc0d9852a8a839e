/*
 * Builds the desktop program's objects once Avalonia has started. One SettingsService is read once
 * and shared with the Discord sign-in and install services. A single MainWindowViewModel is built
 * from these services. The saved settings then choose between the setup wizard and the main
 * window, and on the wizard path the main window is made only when setup completes. A number given
 * after "--install" on the command line is parsed and handed to the view model.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using ModManager.Services;
using ModManager.ViewModels;
using ModManager.Views;

namespace ModManager;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    /// <summary>
    /// Creates each service once and joins them to the windows. A first run goes through the
    /// setup wizard, whose settings then reach the main window.
    /// </summary>
    public override void OnFrameworkInitializationCompleted()
    {
        // Only the classic desktop lifetime gets services and windows; under any other lifetime
        // only the base method runs.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var settingsService = new SettingsService();
            var discordAuthService = new DiscordAuthService(settingsService);
            var settings = settingsService.Load();
            // The view model is built before either window, so the setup path and the direct path
            // share it, and its settings can later be replaced through UpdateSettings.
            var viewModel = new MainWindowViewModel(
                settingsService,
                new ModServerService(),
                new ModInstallService(settingsService),
                new GameLauncherService(),
                discordAuthService,
                new BackupService(),
                new ConfigEditorService(),
                new CacheService(),
                settings,
                InstallArgument(desktop.Args ?? []));

            // Both paths build the main window here the same way. The Opened handler captures the
            // settings variable itself, so after setup it reads the wizard's AutoRefresh rather
            // than the value loaded at start.
            MainWindow CreateMainWindow()
            {
                var window = new MainWindow { DataContext = viewModel };
                // The timer's first tick is 15 minutes away, so the list is first loaded here.
                window.Opened += (_, _) =>
                {
                    if (settings.AutoRefresh) viewModel.RefreshCommand.Execute(null);
                };
                return window;
            }

            if (settings.FirstRun)
            {
                var setupViewModel = new SetupWindowViewModel(settingsService, discordAuthService);
                var setup = new SetupWindow { DataContext = setupViewModel };
                // Settings are replaced before the main window is made, so its Opened check sees
                // them. The new window becomes MainWindow and is shown before the setup window
                // closes.
                setupViewModel.SetupCompleted += newSettings =>
                {
                    settings = newSettings;
                    viewModel.UpdateSettings(newSettings);
                    desktop.MainWindow = CreateMainWindow();
                    desktop.MainWindow.Show();
                    setup.Close();
                };
                // The setup window serves as the main window until SetupCompleted fires.
                desktop.MainWindow = setup;
            }
            else
            {
                desktop.MainWindow = CreateMainWindow();
            }
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Uses only the first "--install" and the argument after it: ["--install","42"] gives 42,
    /// while a trailing "--install" or ["--install","abc"] gives null.
    /// </summary>
    private static int? InstallArgument(string[] args)
    {
        var i = Array.IndexOf(args, "--install");
        return i >= 0 && i + 1 < args.Length && int.TryParse(args[i + 1], out var id) ? id : null;
    }
}
