/*
 * Covers the paths into the app: the setup wizard's checks, sign-in and completion, signing in and
 * out from the main window, and saved settings read back by a new start. Each test starts with
 * NewProfile so saved settings begin empty. The sign-in tests run against StandIn, whose sign-in
 * gives the account name Player.
 */
using Avalonia.Headless.XUnit;
using ModManager.Models;
using ModManager.Services;
using ModManager.ViewModels;

namespace ModManager.Tests;

public class StartTests
{
    [AvaloniaFact]
    public async Task Wizard_checks_the_game_step_then_signs_in_and_finishes_into_the_main_window()
    {
        TestEnvironment.NewProfile();
        await using var server = await StandIn.StartAsync();
        var settingsService = new SettingsService();
        var wizard = new SetupWindowViewModel(settingsService, new DiscordAuthService(settingsService));
        AppSettings? finished = null;
        wizard.SetupCompleted += s => finished = s;

        // Moves past the opening step to the game step, where the checks below run.
        wizard.NextStepCommand.Execute(null);
        // The checks run in order, empty path, then missing folder, then bad server URL, and each
        // failure keeps the wizard on step 1.
        wizard.GamePath = "";
        wizard.NextStepCommand.Execute(null);
        Assert.Equal("Please select your game folder.", wizard.ValidationError);
        // A random GUID name under the temp folder gives a path that does not exist.
        wizard.GamePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        wizard.NextStepCommand.Execute(null);
        Assert.Equal("The selected folder does not exist.", wizard.ValidationError);
        wizard.GamePath = TestEnvironment.NewGameFolder();
        wizard.ServerUrl = "not a url";
        wizard.NextStepCommand.Execute(null);
        Assert.Equal("Please enter a valid server URL.", wizard.ValidationError);
        Assert.True(wizard.IsStep1 && wizard.HasError);

        wizard.ServerUrl = server.Url;
        wizard.NextStepCommand.Execute(null);
        Assert.True(wizard.IsStep2);
        await wizard.LoginWithDiscordCommand.ExecuteAsync(null);
        Assert.True(wizard.IsLoggedIn);
        Assert.Equal("Player", wizard.AccountDisplayName);

        // Moves to the last step; Confirm then saves the settings and raises SetupCompleted with
        // them.
        wizard.NextStepCommand.Execute(null);
        wizard.ConfirmCommand.Execute(null);
        Assert.NotNull(finished);
        var saved = settingsService.Load();
        Assert.False(saved.FirstRun);
        Assert.Equal(wizard.GamePath, saved.GamePath);
        Assert.True(saved.UserSession!.IsValid);

        // A main window built from the saved settings, then updated with the settings the wizard
        // raised, shows the signed-in account.
        var main = TestEnvironment.MainViewModel(settingsService.Load());
        main.UpdateSettings(finished);
        Assert.Equal("Player", main.AccountDisplayName);
    }

    [AvaloniaFact]
    public async Task Sign_in_writes_the_token_file_and_sign_out_clears_it_and_the_saved_session()
    {
        TestEnvironment.NewProfile();
        await using var server = await StandIn.StartAsync();
        var game = TestEnvironment.NewGameFolder();
        var vm = TestEnvironment.MainViewModel(new AppSettings { GamePath = game, ServerUrl = server.Url, FirstRun = false });
        var tokenFile = Path.Combine(game, "BepInEx", "config", "agfcore_modhub.token");

        await vm.LoginWithDiscordCommand.ExecuteAsync(null);
        Assert.True(vm.IsLoggedIn);
        Assert.Equal("Player", vm.AccountDisplayName);
        // The file holds exactly the session token saved in settings.
        Assert.Equal(new SettingsService().Load().UserSession!.Token, File.ReadAllText(tokenFile));

        // Signing out deletes the token file and removes the session from saved settings.
        vm.LogoutCommand.Execute(null);
        Assert.True(vm.IsGuest);
        Assert.False(File.Exists(tokenFile));
        Assert.Null(new SettingsService().Load().UserSession);
    }

    [AvaloniaFact]
    public void Saved_settings_are_read_back_by_a_new_start()
    {
        TestEnvironment.NewProfile();
        var vm = TestEnvironment.MainViewModel(new AppSettings { FirstRun = false });
        vm.EditGamePath = "/games/one";
        vm.EditServerUrl = "http://127.0.0.1:1/index.php";
        vm.EditAutoRefresh = false;
        vm.EditDeveloperMode = true;
        vm.EditModSourceRoot = "/src/main";
        // Two empty extra roots are added and only the first gets a path; the saved list shows the
        // one left empty is dropped.
        vm.AddExtraSourceRootCommand.Execute(null);
        vm.AddExtraSourceRootCommand.Execute(null);
        vm.SetExtraSourceRootPath(vm.EditExtraSourceRoots[0], "/src/extra");
        vm.SaveSettingsCommand.Execute(null);

        var saved = new SettingsService().Load();
        Assert.Equal(("/games/one", "http://127.0.0.1:1/index.php", false, true, "/src/main"),
            (saved.GamePath, saved.ServerUrl, saved.AutoRefresh, saved.DeveloperMode, saved.ModSourceRoot));
        Assert.Equal(["/src/extra"], saved.ExtraSourceRoots);
        // A new view model built from the loaded settings comes up in developer mode.
        Assert.True(TestEnvironment.MainViewModel(saved).IsDeveloperMode);
    }
}
