/*
 * Runs a four-step first-run wizard and saves its result as application settings. CurrentStep
 * moves between 0 and 3 through NextStep and PreviousStep, and the IsStep flags let the view show
 * one page at a time. Game folder and server URL are checked only when leaving step 1. An optional
 * Discord sign-in stores its session privately. Confirm trims the inputs, saves them with that
 * session and then raises SetupCompleted.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ModManager.Models;
using ModManager.Services;
using System.IO;
using System.Diagnostics.CodeAnalysis;

namespace ModManager.ViewModels;

public partial class SetupWindowViewModel : ViewModelBase
{
    private readonly SettingsService _settingsService;
    private readonly DiscordAuthService _discordAuthService;

    /// <summary>
    /// Kept within 0..3 by the two step commands. The attributes raise each IsStep flag whenever
    /// the value changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsStep0))]
    [NotifyPropertyChangedFor(nameof(IsStep1))]
    [NotifyPropertyChangedFor(nameof(IsStep2))]
    [NotifyPropertyChangedFor(nameof(IsStep3))]
    private int _currentStep;

    [ObservableProperty]
    private string _gamePath = "";

    [ObservableProperty]
    private string _serverUrl = "https://mods.example/mods/index.php";

    [ObservableProperty]
    private string _validationError = "";

    [ObservableProperty]
    private bool _hasError;

    [ObservableProperty]
    private bool _isLoggingIn;

    [ObservableProperty]
    private string _loginError = "";

    [ObservableProperty]
    private string _accountDisplayName = "Not signed in";

    [ObservableProperty]
    private bool _isLoggedIn;

    /// <summary>
    /// Null until a sign-in succeeds. Confirm writes it into the settings as it is.
    /// </summary>
    private UserSession? _session;

    public SetupWindowViewModel(SettingsService settingsService, DiscordAuthService discordAuthService)
    {
        _settingsService = settingsService;
        _discordAuthService = discordAuthService;
        
        var settings = settingsService.Load();
        // Empty saved values leave the field defaults in place.
        if (!string.IsNullOrEmpty(settings.GamePath))
        {
            GamePath = settings.GamePath;
        }
        if (!string.IsNullOrEmpty(settings.ServerUrl))
        {
            ServerUrl = settings.ServerUrl;
        }
    }

    public bool IsStep0 => CurrentStep == 0;
    public bool IsStep1 => CurrentStep == 1;
    public bool IsStep2 => CurrentStep == 2;
    public bool IsStep3 => CurrentStep == 3;

    public event Action<AppSettings>? SetupCompleted;

    [RelayCommand]
    private void NextStep()
    {
        // Any earlier error is cleared on every attempt, including on steps that are not
        // validated.
        HasError = false;
        ValidationError = "";

        // Only step 1 is checked. All other steps advance without validation.
        if (CurrentStep == 1)
        {
            if (string.IsNullOrWhiteSpace(GamePath))
            {
                ValidationError = "Please select your game folder.";
                HasError = true;
                return;
            }
            // Directory.Exists also returns false for a file path or a folder the process cannot
            // access.
            if (!System.IO.Directory.Exists(GamePath))
            {
                ValidationError = "The selected folder does not exist.";
                HasError = true;
                return;
            }
            // UriKind.Absolute rejects relative input such as "mods/index.php".
            if (string.IsNullOrWhiteSpace(ServerUrl) || !Uri.IsWellFormedUriString(ServerUrl, UriKind.Absolute))
            {
                ValidationError = "Please enter a valid server URL.";
                HasError = true;
                return;
            }
        }

        // On step 3 NextStep only clears errors. Confirm is what finishes setup.
        if (CurrentStep < 3)
        {
            CurrentStep++;
        }
    }

    [RelayCommand]
    private void PreviousStep()
    {
        if (CurrentStep > 0)
        {
            CurrentStep--;
        }
    }

    [RelayCommand]
    private async Task LoginWithDiscordAsync()
    {
        // This flag stops a second sign-in from starting while the first one is still awaited.
        if (IsLoggingIn) return;

        IsLoggingIn = true;
        LoginError = "";

        try
        {
            // A null result means the user backed out or the wait expired, not an exception.
            // A cancelled sign-in keeps the session from an earlier one.
            var session = await _discordAuthService.LoginAsync(ServerUrl);

            if (session == null)
            {
                LoginError = "Login cancelled or timed out.";
            }
            else
            {
                _session = session;
                IsLoggedIn = true;
                // Replaces the "Not signed in" placeholder.
                AccountDisplayName = session.Username;
            }
        }
        catch (Exception ex)
        {
            // IsLoggedIn and any earlier session are left unchanged.
            LoginError = $"Login failed: {ex.Message}";
        }
        finally
        {
            // Reset even after an exception, so sign-in can be tried again.
            IsLoggingIn = false;
        }
    }

    [RelayCommand]
    private void Confirm()
    {
        // Trailing separators are removed, so "C:\Games\X\" becomes "C:\Games\X", and a trailing
        // "/" on the URL is dropped.
        var settings = new AppSettings
        {
            GamePath = GamePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            ServerUrl = ServerUrl.TrimEnd('/'),
            FirstRun = false,
            AutoRefresh = true,
            UserSession = _session
        };

        // Saved before the event fires, so handlers see settings that are already stored.
        _settingsService.Save(settings);
        SetupCompleted?.Invoke(settings);
    }
}
