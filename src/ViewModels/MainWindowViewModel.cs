/*
 * Drives the main window's tabs from one view model: the server mod list with install, update,
 * toggle and delete, game selection, Discord login, local and cloud backups, settings, config
 * editing, and building and publishing mods from source. A refresh fetches the catalogue, or a
 * cached copy when offline, and reconciles the saved manifest with the DLLs in the plugins folder.
 * It then rebuilds the Mods collection that the filtered, library and update views read from. All
 * work shares one AppSettings object, while the Settings and Development tabs edit separate Edit*
 * copies that only SaveSettings writes back. Opening a tab through ActiveRoute loads that tab's
 * data, a session change switches storage and backups, and a 15-minute dispatcher timer repeats
 * the refresh.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ModManager.Models;
using ModManager.Services;

namespace ModManager.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    private readonly SettingsService _settingsService;
    private readonly ModServerService _serverService;
    private readonly ModInstallService _installService;
    private readonly GameLauncherService _launcherService;
    private readonly DiscordAuthService _discordAuthService;
    private readonly BackupService _backupService;
    private readonly ConfigEditorService _configEditorService;
    private readonly CacheService _cacheService;
    /// <summary>
    /// The one settings object every command reads and mutates; SelectGame, login and SaveSettings
    /// change it in place and save it, and UpdateSettings swaps in a new instance.
    /// </summary>
    private AppSettings _settings;
    /// <summary>
    /// Mod id to install once it appears in a fetched list; RefreshAsync clears it as soon as a
    /// matching row exists, whether or not the install then runs.
    /// </summary>
    private int? _autoInstallModId;

    /// <summary>
    /// Setting UserSession here already fires OnUserSessionChanged, so storage info, the backup
    /// list and the token file are refreshed during construction. The constructor does not fetch
    /// the mod list itself, and the timer's first tick comes 15 minutes after start.
    /// </summary>
    public MainWindowViewModel(
        SettingsService settingsService,
        ModServerService serverService,
        ModInstallService installService,
        GameLauncherService launcherService,
        DiscordAuthService discordAuthService,
        BackupService backupService,
        ConfigEditorService configEditorService,
        CacheService cacheService,
        AppSettings settings,
        int? autoInstallModId = null)
    {
        _settingsService = settingsService;
        _serverService = serverService;
        _installService = installService;
        _launcherService = launcherService;
        _discordAuthService = discordAuthService;
        _backupService = backupService;
        _configEditorService = configEditorService;
        _cacheService = cacheService;
        _settings = settings;
        _autoInstallModId = autoInstallModId;
        GamePath = settings.GamePath;
        UserSession = settings.UserSession;
        SyncSettingsFields();
        StartUpdateCheckTimer();
    }
    private void StartUpdateCheckTimer()
    {
        // Stopping any earlier timer keeps repeated calls from leaving two timers ticking; the old
        // handler stays attached only to the stopped timer.
        _updateCheckTimer?.Stop();
        _updateCheckTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMinutes(15)
        };
        // A DispatcherTimer ticks on the UI thread, and RefreshAsync returns at once while
        // IsRefreshing is true, so a slow fetch is never overlapped by the next tick.
        _updateCheckTimer.Tick += async (_, _) => await RefreshAsync();
        _updateCheckTimer.Start();
    }
    /// <summary>
    /// Replaces the settings reference and reloads every Edit* field from it, so unsaved edits on
    /// the Settings and Development tabs are discarded.
    /// </summary>
    public void UpdateSettings(AppSettings settings)
    {
        _settings = settings;
        GamePath = settings.GamePath;
        UserSession = settings.UserSession;
        SyncSettingsFields();
    }
    private void SyncSettingsFields()
    {
        // The Edit* fields are working copies bound to the Settings tab; they diverge from
        // _settings until SaveSettings copies them back.
        EditGamePath = _settings.GamePath;
        EditServerUrl = _settings.ServerUrl;
        EditAutoRefresh = _settings.AutoRefresh;
        EditModSourceRoot = _settings.ModSourceRoot;
        EditDeveloperMode = _settings.DeveloperMode;
        // Both the single source-root field and the extra-root list feed the
        // Development tab, so reload them together whenever settings change.
        EditExtraSourceRoots.Clear();
        foreach (var path in _settings.ExtraSourceRoots)
        {
            // Each path string is wrapped in a SourceDirectory so a text box can edit it in place;
            // SaveSettings unwraps them again.
            EditExtraSourceRoots.Add(new SourceDirectory { Path = path });
        }
    }
    /// <summary>
    /// The route flags compare against exact, case-sensitive strings, so the names passed to
    /// Navigate must match these literals; ActiveRoute raises change notifications for all of them.
    /// </summary>
    public bool IsBrowseActive => ActiveRoute == "Browse";
    public bool IsLibraryActive => ActiveRoute == "Library";
    public bool IsUpdatesActive => ActiveRoute == "Updates";
    public bool IsBackupActive => ActiveRoute == "Backup";
    public bool IsSettingsActive => ActiveRoute == "Settings";
    public bool IsConfigsActive => ActiveRoute == "Configs";
    public bool IsDevelopmentActive => ActiveRoute == "Development";
    public bool IsGameSelectActive => ActiveRoute == "GameSelect";
    /// <summary>
    /// Both values read the unsaved edit fields, so toggling developer mode or typing a source root
    /// takes effect in the UI before Settings are saved.
    /// </summary>
    public bool IsDeveloperMode => EditDeveloperMode;
    public string ModSourceRoot => EditModSourceRoot;

    /// <summary>
    /// One-line summary of the configured source directories for the
    /// Development tab. Always reflects required + extra roots.
    /// </summary>
    public string DevSourceSummary
    {
        get
        {
            // Blank entries are skipped but duplicate paths are counted here, while LoadSourceMods
            // removes case-insensitive duplicates before scanning.
            var roots = new List<string>();
            if (!string.IsNullOrWhiteSpace(EditModSourceRoot)) roots.Add(EditModSourceRoot);
            foreach (var extra in EditExtraSourceRoots)
            {
                if (!string.IsNullOrWhiteSpace(extra.Path)) roots.Add(extra.Path);
            }
            // The mod count comes from the last LoadSourceMods scan. With one root and one mod the
            // text is that root's path, then "  ·  1 mod"; with three roots and four mods it reads
            // "3 directories  ·  4 mods".
            return roots.Count switch
            {
                0 => "No source directories configured",
                1 => $"{roots[0]}  ·  {SourceMods.Count} mod{(SourceMods.Count == 1 ? "" : "s")}",
                _ => $"{roots.Count} directories  ·  {SourceMods.Count} mod{(SourceMods.Count == 1 ? "" : "s")}"
            };
        }
    }

    /// <summary>
    /// Master list of rows; FilteredMods, LibraryMods and UpdateMods are derived from it on each
    /// read, and UpdateCounts re-raises them after changes.
    /// </summary>
    [ObservableProperty] private ObservableCollection<ModItemViewModel> _mods = [];
    [ObservableProperty] private string _statusText = "Ready";
    [ObservableProperty] private bool _isRefreshing;
    [ObservableProperty] private bool _hasError;
    [ObservableProperty] private string _errorMessage = "";
    [ObservableProperty] private string _gamePath = "";
    [ObservableProperty] private string _filterText = "";
    [ObservableProperty] private int _installedCount;
    [ObservableProperty] private int _updateCount;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBrowseActive))]
    [NotifyPropertyChangedFor(nameof(IsLibraryActive))]
    [NotifyPropertyChangedFor(nameof(IsUpdatesActive))]
    [NotifyPropertyChangedFor(nameof(IsBackupActive))]
    [NotifyPropertyChangedFor(nameof(IsSettingsActive))]
    [NotifyPropertyChangedFor(nameof(IsConfigsActive))]
    [NotifyPropertyChangedFor(nameof(IsDevelopmentActive))]
    [NotifyPropertyChangedFor(nameof(IsGameSelectActive))]
    private string _activeRoute = "Browse";
    [ObservableProperty] private bool _bepInExInstalled;
    [ObservableProperty] private bool _isInstallingBepInEx;
    /// <summary>
    /// A non-null value is what the details modal shows; OpenModDetails sets it, CloseModal clears
    /// it, and the startup auto-install also sets it.
    /// </summary>
    [ObservableProperty] private ModItemViewModel? _selectedMod;
    [ObservableProperty] private string _buildOutput = "";
    [ObservableProperty] private bool _isUploadPanelVisible;
    [ObservableProperty] private SourceMod? _uploadingMod;
    [ObservableProperty] private string _uploadChangelog = "";
    [ObservableProperty] private string _uploadSiteModIdText = "";
    [ObservableProperty] private bool _isUploading;
    [ObservableProperty] private string _uploadStatusText = "";

    private DispatcherTimer? _updateCheckTimer;

    /// <summary>
    /// FilteredMods is rebuilt on every get, so raising its change notification is all that is
    /// needed for the filter to apply.
    /// </summary>
    partial void OnFilterTextChanged(string value)
    {
        OnPropertyChanged(nameof(FilteredMods));
    }

    /// <summary>
    /// The generated setter calls this only when the value differs, so clicking the tab that is
    /// already active reloads nothing. Each load runs every time its tab is entered, not once.
    /// </summary>
    partial void OnActiveRouteChanged(string value)
    {
        if (value == "Backup")
        {
            LoadBackups();
            // Fire-and-forget: storage info updates itself through posted UI actions when the call
            // completes.
            _ = RefreshStorageAsync();
        }
        if (value == "Configs")
        {
            LoadConfigFiles();
        }
        if (value == "Development")
        {
            LoadSourceMods();
        }
        if (value == "GameSelect")
        {
            _ = LoadGamesAsync();
        }
    }

    /// <summary>
    /// Logging in or out switches the storage panel between cloud and local figures, rebuilds the
    /// backup list with or without cloud entries, and writes or deletes the token file.
    /// </summary>
    partial void OnUserSessionChanged(UserSession? value)
    {
        _ = RefreshStorageAsync();
        Avalonia.Threading.Dispatcher.UIThread.Post(LoadBackups);
        SyncAuthTokenFile();
    }

    [RelayCommand]
    private void Navigate(string route)
    {
        ActiveRoute = route;
    }

    [RelayCommand]
    private void SelectGame(GameCardViewModel card)
    {
        // Exactly one card ends up selected because every card's flag is recomputed against the
        // clicked one.
        foreach (var g in AvailableGames) g.IsSelected = g == card;
        SelectedGame = card;
        // The choice is persisted at once rather than waiting for SaveSettings.
        _settings.SelectedGameId = card.Game.Id;
        _settingsService.Save(_settings);
    }

    [ObservableProperty] private ObservableCollection<GameCardViewModel> _availableGames = [];
    [ObservableProperty] private GameCardViewModel? _selectedGame;
    [ObservableProperty] private bool _isLoadingGames;
    [ObservableProperty] private string _gamesErrorText = "";
    [ObservableProperty] private bool _isOffline;
    [ObservableProperty] private string _offlineBannerText = "";

    [RelayCommand]
    private void OpenModDetails(ModItemViewModel mod)
    {
        SelectedMod = mod;
    }

    [RelayCommand]
    private void CloseModal()
    {
        SelectedMod = null;
    }

    [RelayCommand]
    private void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute hands the URL to the operating system's default handler; any failure
            // to start it is swallowed with no status message.
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch { }
    }

    [RelayCommand]
    private async Task CopyToClipboard(string text)
    {
        try
        {
            // The clipboard is reached through the main window, so this works only under the
            // classic desktop lifetime; errors are swallowed.
            if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                var clipboard = desktop.MainWindow?.Clipboard;
                if (clipboard is not null)
                    await clipboard.SetTextAsync(text);
                StatusText = "Copied to clipboard!";
            }
        }
        catch { }
    }

    [RelayCommand]
    private async Task InstallBepInExAsync()
    {
        // Returns without feedback when an install is already running or no game path is known.
        if (IsInstallingBepInEx || string.IsNullOrEmpty(GamePath)) return;

        IsInstallingBepInEx = true;
        StatusText = "Downloading BepInEx...";

        try
        {
            // The archive is chosen by the operating system's bitness, not by the game
            // executable's.
            var url = Environment.Is64BitOperatingSystem
                ? "https://github.com/BepInEx/BepInEx/releases/download/v5.4.23.5/BepInEx_win_x64_5.4.23.5.zip"
                : "https://github.com/BepInEx/BepInEx/releases/download/v5.4.23.5/BepInEx_win_x86_5.4.23.5.zip";

            using var http = new System.Net.Http.HttpClient();
            var tempZip = Path.GetTempFileName();

            // The streams are closed at the end of this block, before extraction, so the zip is
            // fully written and no longer open when ZipFile reads it.
            await using (var stream = await http.GetStreamAsync(url))
            await using (var fs = File.Create(tempZip))
            {
                await stream.CopyToAsync(fs);
            }

            StatusText = "Extracting BepInEx...";
            // Extracts straight into the game root with overwrite on, replacing any existing
            // loader files of the same names.
            System.IO.Compression.ZipFile.ExtractToDirectory(tempZip, GamePath, true);
            File.Delete(tempZip);

            // Success is judged by re-detecting the loader on disk rather than by the extraction
            // finishing without an exception.
            CheckBepInEx();
            StatusText = BepInExInstalled ? "BepInEx installed successfully!" : "Failed to detect BepInEx after installation.";
        }
        catch (Exception ex)
        {
            StatusText = $"Failed to install BepInEx: {ex.Message}";
        }
        finally
        {
            IsInstallingBepInEx = false;
        }
    }

    /// <summary>
    /// Runs for both live and cached lists: the manifest is reconciled with the plugins folder
    /// (which also saves it), then one row is built per server mod plus one per local unlisted
    /// entry.
    /// </summary>
    private void PopulateModList(ModListResponse response)
    {
        var manifest = _settingsService.LoadManifest();
        manifest = SyncManifestWithDisk(manifest, response.Mods, _settings.PluginsPath);

        Mods.Clear();

        foreach (var mod in response.Mods)
        {
            var installed = manifest.Mods.FirstOrDefault(m => m.ModId == mod.Id);
            var vm = new ModItemViewModel(mod, installed);
            // The enabled flag is set only when the manifest records a DLL; the first recorded DLL
            // counts as enabled if its plain name exists, since a disabled DLL carries an extra
            // ".old" suffix.
            if (installed?.ExtractedFiles is not null)
            {
                var dllPath = installed.ExtractedFiles.FirstOrDefault(f =>
                    f.EndsWith(".dll", StringComparison.OrdinalIgnoreCase));
                if (dllPath is not null)
                    vm.IsEnabled = File.Exists(Path.Combine(_settings.PluginsPath, dllPath));
            }
            Mods.Add(vm);
        }

        // Add manually-installed mods not in server list
        foreach (var manual in manifest.Mods.Where(m => m.IsUnlisted))
        {
            var vm = new ModItemViewModel(new ModInfo
            {
                Id = 0,
                Name = manual.Name,
                Description = "Local mod (not on ModHub)",
                Version = manual.Version,
                FileName = manual.FileName,
                Downloads = 0,
                UpdatedAt = manual.InstalledAt.ToString("yyyy-MM-dd"),
            }, manual);
            // With no recorded DLL the entry's FileName is checked instead.
            var manualDll = manual.ExtractedFiles?.FirstOrDefault(f =>
                f.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) ?? manual.FileName;
            vm.IsEnabled = File.Exists(Path.Combine(_settings.PluginsPath, manualDll));
            Mods.Add(vm);
        }

        UpdateCounts();
        CheckBepInEx();
    }

    /// <summary>
    /// SelectedGame is reset first so a stale card from an earlier list cannot survive. If no card
    /// matches the saved id, the first card is marked selected but that fallback is not saved.
    /// </summary>
    private void PopulateGameCards(GameDefinition[] games, int selectedId)
    {
        AvailableGames.Clear();
        SelectedGame = null;
        foreach (var g in games)
        {
            var isSel = g.Id == selectedId;
            var card = new GameCardViewModel(g, isSel);
            AvailableGames.Add(card);
            if (isSel) SelectedGame = card;
        }
        SelectedGame ??= AvailableGames.FirstOrDefault();
        if (SelectedGame is not null) SelectedGame.IsSelected = true;
    }

    /// <summary>
    /// The guard stops overlapping loads when the tab is re-entered quickly. Any failure, network
    /// or otherwise, falls back to the cache, and only a missing cache leaves the list unchanged
    /// with an error line.
    /// </summary>
    private async Task LoadGamesAsync()
    {
        if (IsLoadingGames) return;
        IsLoadingGames = true;
        GamesErrorText = "";
        try
        {
            // A successful fetch is cached before the cards are built, so the next offline load
            // shows this list.
            var resp = await _serverService.FetchGamesAsync(_settings.ServerUrl);
            _cacheService.SaveGames(resp);
            PopulateGameCards(resp.Games, _settings.SelectedGameId);
        }
        catch
        {
            var cached = _cacheService.LoadGames();
            if (cached.HasValue)
            {
                PopulateGameCards(cached.Value.Data.Games, _settings.SelectedGameId);
                GamesErrorText = "Offline — showing cached game list from " + FormatAge(cached.Value.CachedAt);
            }
            else
            {
                GamesErrorText = "Could not load games and no cached data is available.";
            }
        }
        finally
        {
            IsLoadingGames = false;
        }
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLoggedIn))]
    [NotifyPropertyChangedFor(nameof(IsGuest))]
    [NotifyPropertyChangedFor(nameof(AccountDisplayName))]
    private UserSession? _userSession;
    [ObservableProperty] private bool _isLoggingIn;
    [ObservableProperty] private string _loginError = "";

    /// <summary>
    /// A stored session counts only while IsValid holds, so an invalid session shows as Guest.
    /// </summary>
    public bool IsLoggedIn => UserSession?.IsValid ?? false;
    public bool IsGuest => !IsLoggedIn;
    public string AccountDisplayName => IsLoggedIn ? UserSession!.Username : "Guest";

    /// <summary>
    /// Null for a missing or invalid session, so server calls that take this token are made without
    /// one.
    /// </summary>
    private string? AuthToken =>
        (UserSession?.IsValid ?? false) ? UserSession!.Token : null;

    /// <summary>
    /// Mirrors the current session token into the game's BepInEx config dir
    /// so game-side plugins can use it. The file is removed when there is no
    /// valid session. Errors are ignored.
    /// </summary>
    private void SyncAuthTokenFile()
    {
        try
        {
            // Uses the saved game path, not the unsaved edit field, so the file follows the game
            // folder only after settings are saved.
            var gamePath = _settings.GamePath;
            if (string.IsNullOrEmpty(gamePath)) return;
            var configDir = Path.Combine(gamePath, "BepInEx", "config");
            var tokenPath = Path.Combine(configDir, "agfcore_modhub.token");
            var token = AuthToken;
            if (string.IsNullOrEmpty(token))
            {
                if (File.Exists(tokenPath)) File.Delete(tokenPath);
            }
            else
            {
                Directory.CreateDirectory(configDir);
                File.WriteAllText(tokenPath, token);
            }
        }
        catch { }
    }
    [RelayCommand]
    private async Task LoginWithDiscordAsync()
    {
        // Guards against a second login while the first is still waiting; the finally block always
        // releases it.
        if (IsLoggingIn) return;
        IsLoggingIn = true;
        LoginError = "";
        try
        {
            var session = await _discordAuthService.LoginAsync(_settings.ServerUrl);
            // The service signals cancellation or timeout with null rather than an exception, so
            // that case gets its own message.
            if (session is null)
            {
                LoginError = "Login cancelled or timed out.";
            }
            else
            {
                // Assigning the session fires OnUserSessionChanged before the settings are saved.
                UserSession = session;
                _settings.UserSession = session;
                _settingsService.Save(_settings);
            }
        }
        catch (Exception ex)
        {
            LoginError = "Login failed: " + ex.Message;
        }
        finally
        {
            IsLoggingIn = false;
        }
    }

    [RelayCommand]
    private void Logout()
    {
        // The service handles the stored settings; clearing UserSession then fires the change
        // handler, which deletes the token file and switches storage to local.
        _discordAuthService.Logout(_settings);
        UserSession = null;
    }

    [ObservableProperty] private ObservableCollection<BackupSnapshot> _backups = [];
    [ObservableProperty] private BackupSnapshot? _selectedBackup;
    [ObservableProperty] private bool _isCreatingBackup;
    [ObservableProperty] private bool _isRestoringBackup;
    [ObservableProperty] private string _backupLabel = "";
    [ObservableProperty] private string _backupStatusText = "";
    [ObservableProperty] private double _backupProgress;
    [ObservableProperty] private string _storageLabel = "LOCAL STORAGE";
    [ObservableProperty] private string _storageUsedText = "0 MB used";
    [ObservableProperty] private string _storageTotalText = "0%";
    [ObservableProperty] private double _storageBarFraction;

    /// <summary>
    /// Reads the directory part of the local storage tuple, whose first element is the used byte
    /// count.
    /// </summary>
    public string BackupFolderPath => _backupService.GetLocalStorageInfo().dir;

    private void LoadBackups()
    {
        // Local backups are listed synchronously; cloud entries are merged in later by the
        // background call.
        Backups.Clear();
        foreach (var b in _backupService.ListBackups())
            Backups.Add(b);

        // Cloud entries are requested only with a valid session and a configured server URL.
        if ((UserSession?.IsValid ?? false) && !string.IsNullOrEmpty(_settings.ServerUrl))
            _ = LoadCloudBackupsAsync();
    }

    private async Task LoadCloudBackupsAsync()
    {
        var token = UserSession?.Token;
        if (string.IsNullOrEmpty(token)) return;
        try
        {
            var cloudSnaps = await _backupService.FetchCloudBackupsAsync(_settings.ServerUrl, token);
            if (cloudSnaps is null || cloudSnaps.Count == 0) return;

            // The merge runs as a posted UI action so the bound collection is changed on the UI
            // thread. Because posted actions run one after another, a second merge sees the first
            // one's additions and the id check skips them.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                var knownIds = Backups.Select(b => b.Id).ToHashSet();
                foreach (var snap in cloudSnaps)
                {
                    // Matching is by Id only; a snapshot present both locally and in the cloud
                    // stays as the local entry and is not flagged cloud-only.
                    if (!knownIds.Contains(snap.Id))
                    {
                        snap.IsCloudOnly = true;
                        Backups.Add(snap);
                    }
                }

                // ObservableCollection has no in-place sort, so the list is rebuilt newest first.
                // For example, local entries from Monday and Wednesday plus a cloud entry from
                // Tuesday end up as Wednesday, Tuesday, Monday.
                var sorted = Backups.OrderByDescending(b => b.CreatedAt).ToList();
                Backups.Clear();
                foreach (var s in sorted) Backups.Add(s);
            });
        }
        catch (Exception ex)
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                BackupStatusText = "Cloud sync failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Chooses cloud or local figures from the login state. Results are posted to the UI thread
    /// because this is also started from fire-and-forget calls.
    /// </summary>
    private async Task RefreshStorageAsync()
    {
        if (IsLoggedIn && !string.IsNullOrEmpty(_settings.ServerUrl) && UserSession is not null)
        {
            var info = await _backupService.GetCloudStorageInfoAsync(_settings.ServerUrl, UserSession.Token);
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                StorageLabel = "CLOUD STORAGE";
                if (info.HasValue)
                {
                    StorageUsedText = FormatBytes(info.Value.used) + " used";
                    // A zero quota gives fraction 0 instead of dividing by zero. With 250 MB used
                    // of 1000 MB the text is "25%" and the bar 0.25; 1200 of 1000 shows "120%" but
                    // the bar is clamped to 1.
                    var fraction = info.Value.quota > 0 ? (double)info.Value.used / info.Value.quota : 0;
                    StorageTotalText = $"{fraction * 100:F0}%";
                    StorageBarFraction = Math.Clamp(fraction, 0, 1);
                }
                else
                {
                    StorageUsedText = "— used";
                    StorageTotalText = "—";
                    StorageBarFraction = 0;
                }
            });
        }
        else
        {
            // Local storage has no quota, so the percentage text is blank and the bar empty.
            var (used, _) = _backupService.GetLocalStorageInfo();
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                StorageLabel = "LOCAL STORAGE";
                StorageUsedText = FormatBytes(used) + " used";
                StorageTotalText = "";
                StorageBarFraction = 0;
            });
        }
    }

    /// <summary>
    /// Picks the largest unit below the next 1024 step: 512 gives "512 B", 1536 gives "1.5 KB",
    /// 5242880 gives "5.0 MB", and anything from 1 GiB up uses two decimals.
    /// </summary>
    private static string FormatBytes(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => $"{bytes / 1024.0:F1} KB",
        < 1024 * 1024 * 1024 => $"{bytes / (1024.0 * 1024):F1} MB",
        _ => $"{bytes / (1024.0 * 1024 * 1024):F2} GB"
    };

    [RelayCommand]
    private async Task CreateBackupAsync()
    {
        // Requires a saved game path; the check is silent, so the button simply does nothing
        // without one.
        if (IsCreatingBackup || string.IsNullOrEmpty(_settings.GamePath)) return;
        IsCreatingBackup = true;
        BackupProgress = 0;
        BackupStatusText = "Starting backup...";
        try
        {
            // Progress<T> may invoke its callback off the UI thread, so each report is posted to
            // the dispatcher before touching bound properties.
            var progress = new Progress<(string msg, double pct)>(p =>
            {
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    // Reports still queued when the work has ended would hide its result text, so
                    // they move only the bar, which ends on the last value reported.
                    if (IsCreatingBackup) BackupStatusText = p.msg;
                    BackupProgress = p.pct;
                });
            });
            var snap = await _backupService.CreateBackupAsync(_settings.GamePath, BackupLabel, progress);
            // The label box is cleared only after a successful backup, so a failed attempt keeps
            // the typed label.
            BackupLabel = "";
            BackupStatusText = "Backup created: " + snap.Label;
            // Reloading right after creation shows the new local entry before any cloud upload
            // finishes.
            LoadBackups();

            if (UserSession?.IsValid ?? false)
            {
                Avalonia.Threading.Dispatcher.UIThread.Post(() => BackupStatusText = "Uploading to cloud...");
                // Upload failures come back as a flag and message rather than an exception, so the
                // local backup is reported as created either way.
                var (uploadOk, uploadError) = await _backupService.UploadBackupAsync(snap, _settings.ServerUrl, UserSession.Token);
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    BackupStatusText = uploadOk
                        ? "Backup created and uploaded: " + snap.Label
                        : "Backup created (cloud upload failed: " + uploadError + "): " + snap.Label);
            }
            // Storage figures are refreshed last so the cloud usage includes the upload just made.
            await RefreshStorageAsync();
        }
        catch (Exception ex)
        {
            BackupStatusText = "Backup failed: " + ex.Message;
        }
        finally
        {
            IsCreatingBackup = false;
        }
    }

    [RelayCommand]
    private async Task RestoreBackupAsync(BackupSnapshot snapshot)
    {
        // Shares IsRestoringBackup with the cloud restore, so a local and a cloud restore cannot
        // run at the same time.
        if (IsRestoringBackup || string.IsNullOrEmpty(_settings.GamePath)) return;
        IsRestoringBackup = true;
        BackupProgress = 0;
        BackupStatusText = "Restoring " + snapshot.Label + "...";
        try
        {
            var progress = new Progress<(string msg, double pct)>(p =>
            {
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    if (IsRestoringBackup) BackupStatusText = p.msg;
                    BackupProgress = p.pct;
                });
            });
            // The restore writes into the saved game path; the message after it asks for a game
            // restart.
            await _backupService.RestoreBackupAsync(snapshot, _settings.GamePath, progress);
            BackupStatusText = "Restore complete — restart the game.";
        }
        catch (Exception ex)
        {
            BackupStatusText = "Restore failed: " + ex.Message;
        }
        finally
        {
            IsRestoringBackup = false;
        }
    }

    [RelayCommand]
    private void DeleteBackup(BackupSnapshot snapshot)
    {
        // Deletes by id, then rebuilds the list from disk and the cloud rather than removing one
        // row.
        _backupService.DeleteBackup(snapshot.Id);
        LoadBackups();
        _ = RefreshStorageAsync();
        // The selection is cleared only when it was the deleted snapshot.
        if (SelectedBackup?.Id == snapshot.Id) SelectedBackup = null;
    }

    [RelayCommand]
    private void OpenBackupsFolder()
    {
        var (_, backupDir) = _backupService.GetLocalStorageInfo();
        // Creating the folder first lets the shell open it even before any backup exists.
        Directory.CreateDirectory(backupDir);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = backupDir,
            UseShellExecute = true
        });
    }

    [RelayCommand]
    private async Task RestoreCloudBackupAsync(BackupSnapshot snapshot)
    {
        // Only the session's presence is checked here, not IsValid, so the token is sent as
        // stored.
        if (IsRestoringBackup || string.IsNullOrEmpty(_settings.GamePath) || UserSession is null) return;
        IsRestoringBackup = true;
        BackupProgress = 0;
        BackupStatusText = "Downloading cloud backup: " + snapshot.Label + "...";
        try
        {
            var progress = new Progress<(string msg, double pct)>(p =>
            {
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    if (IsRestoringBackup) BackupStatusText = p.msg;
                    BackupProgress = p.pct;
                });
            });
            await _backupService.DownloadAndRestoreCloudBackupAsync(
                snapshot, _settings.ServerUrl, UserSession.Token, _settings.GamePath, progress);
            BackupStatusText = "Cloud restore complete — restart the game.";
        }
        catch (Exception ex)
        {
            BackupStatusText = "Cloud restore failed: " + ex.Message;
        }
        finally
        {
            IsRestoringBackup = false;
        }
    }

    [RelayCommand]
    private async Task DeleteCloudBackupAsync(BackupSnapshot snapshot)
    {
        if (UserSession is null) return;
        BackupStatusText = "Deleting cloud backup...";
        // Errors come back as a tuple, so no try block is needed for the expected failure path.
        var (ok, error) = await _backupService.DeleteCloudBackupAsync(snapshot, _settings.ServerUrl, UserSession.Token);
        if (ok)
        {
            BackupStatusText = "Cloud backup deleted.";
            // Only the row is removed, without reloading, since the local list does not change.
            Backups.Remove(snapshot);
            await RefreshStorageAsync();
        }
        else
        {
            BackupStatusText = "Delete failed: " + error;
        }
    }

    // Settings Tab
    [ObservableProperty] private string _editGamePath = "";
    [ObservableProperty] private string _editServerUrl = "";
    [ObservableProperty] private bool _editAutoRefresh = true;
    [ObservableProperty] private string _settingsSavedMessage = "";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDeveloperMode))]
    private bool _editDeveloperMode;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ModSourceRoot))]
    [NotifyPropertyChangedFor(nameof(DevSourceSummary))]
    private string _editModSourceRoot = "";

    [RelayCommand]
    private void SaveSettings()
    {
        // Copies every edit field back into the shared settings object before saving, so other
        // commands see the new values immediately.
        _settings.GamePath = EditGamePath;
        _settings.ServerUrl = EditServerUrl;
        _settings.AutoRefresh = EditAutoRefresh;
        _settings.ModSourceRoot = EditModSourceRoot;
        _settings.DeveloperMode = EditDeveloperMode;
        // Blank entries and exact duplicates are dropped; Distinct uses ordinal comparison, so
        // paths differing only in case are both kept. For example "a", "", "a", " " saves as just
        // "a".
        _settings.ExtraSourceRoots = EditExtraSourceRoots
            .Select(d => d.Path)
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Distinct()
            .ToList();
        _settingsService.Save(_settings);
        // GamePath is what CheckBepInEx and the install command read, so it must be updated before
        // the check below.
        GamePath = EditGamePath;
        OnPropertyChanged(nameof(IsDeveloperMode));
        CheckBepInEx();
        SettingsSavedMessage = "Settings saved!";
        // Clears the confirmation after three seconds; the clear is posted back to the UI thread
        // because the continuation runs on a pool thread.
        _ = Task.Delay(3000).ContinueWith(_ => Avalonia.Threading.Dispatcher.UIThread.Post(() => SettingsSavedMessage = ""));
    }

    /// <summary>
    /// Only the edit field changes; the path takes effect when SaveSettings runs.
    /// </summary>
    public void SetGamePath(string path) => EditGamePath = path;

    // Config Files
    [ObservableProperty] private ObservableCollection<ModConfigFile> _configFiles = [];
    [ObservableProperty] private ModConfigFile? _selectedConfigFile;
    [ObservableProperty] private ObservableCollection<ConfigSection> _configSections = [];

    private void LoadConfigFiles()
    {
        // The selection and parsed sections are cleared before listing so a previous game's config
        // cannot stay open in the editor.
        ConfigFiles.Clear();
        ConfigSections.Clear();
        SelectedConfigFile = null;
        if (string.IsNullOrEmpty(_settings.GamePath)) return;
        foreach (var f in _configEditorService.ListConfigFiles(_settings.GamePath))
            ConfigFiles.Add(f);
    }

    // Development Tab
    [ObservableProperty] private ObservableCollection<SourceMod> _sourceMods = [];

    /// <summary>
    /// Editable list of additional source directories (extra roots). Each
    /// entry is a wrapper around a string path so the UI can two-way bind
    /// against it. On save we project this back out into
    /// <see cref="AppSettings.ExtraSourceRoots"/>.
    /// </summary>
    [ObservableProperty] private ObservableCollection<SourceDirectory> _editExtraSourceRoots = [];

    [RelayCommand]
    private void LoadSourceMods()
    {
        // Rebuilt from scratch on every call, dropping build status and packaged zip paths held by
        // the previous SourceMod objects.
        SourceMods.Clear();
        // Walk every configured root — the required ModSourceRoot plus any
        // extra roots. Each subfolder of a root that holds a .csproj is one mod.
        var roots = new List<string>();
        if (!string.IsNullOrWhiteSpace(EditModSourceRoot)) roots.Add(EditModSourceRoot);
        foreach (var extra in EditExtraSourceRoots)
        {
            // Extra roots are compared case-insensitively against those already taken, so a repeat
            // of the main root or of another extra root is scanned once.
            if (!string.IsNullOrWhiteSpace(extra.Path) && !roots.Contains(extra.Path, StringComparer.OrdinalIgnoreCase))
                roots.Add(extra.Path);
        }
        var extrasPresent = roots.Count > 1;
        foreach (var root in roots)
        {
            // A configured root that no longer exists is skipped without an error.
            if (!Directory.Exists(root)) continue;

            // Section = the configured root's folder name, shown as a header
            // above its mods so the dev can tell sources apart. Only shown
            // when more than one root is configured.
            var section = extrasPresent
                ? Path.GetFileName(root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
                : string.Empty;

            // Only the root's direct subfolders are examined, and a folder counts as a mod if it
            // holds at least one .csproj at its top level.
            foreach (var tlDir in Directory.GetDirectories(root))
            {
                if (Directory.GetFiles(tlDir, "*.csproj").Any())
                {
                    var mod = new SourceMod
                    {
                        Name = Path.GetFileName(tlDir),
                        ProjectPath = tlDir,
                        Version = ReadVersionFromProject(tlDir),
                        SiteModId = ReadDevConfig(tlDir)?.SiteModId,
                        SourceRoot = section,
                    };
                    SourceMods.Add(mod);
                }
            }
        }
        OnPropertyChanged(nameof(DevSourceSummary));
    }

    [RelayCommand]
    private void AddExtraSourceRoot()
    {
        // The new blank row stays only in the editor until a path is typed; SaveSettings drops
        // blank entries.
        EditExtraSourceRoots.Add(new SourceDirectory { Path = "" });
    }

    [RelayCommand]
    private void RemoveExtraSourceRoot(SourceDirectory dir)
    {
        EditExtraSourceRoots.Remove(dir);
    }

    /// <summary>
    /// Sets the path on the wrapper itself, so the list keeps the same entry and only its text
    /// changes.
    /// </summary>
    public void SetExtraSourceRootPath(SourceDirectory dir, string path) => dir.Path = path;

    private static string DevConfigPath(string projectPath) =>
        Path.Combine(projectPath, ".modmanager.json");

    /// <summary>
    /// Returns null for a missing file and for unreadable or invalid JSON alike, so callers treat
    /// both as "no site id recorded".
    /// </summary>
    private static ModDevConfig? ReadDevConfig(string projectPath)
    {
        var configPath = DevConfigPath(projectPath);
        if (!File.Exists(configPath)) return null;
        try
        {
            return JsonSerializer.Deserialize<ModDevConfig>(File.ReadAllText(configPath));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Overwrites the whole file with the serialized object, so fields not on ModDevConfig are not
    /// preserved.
    /// </summary>
    private static void SaveDevConfig(string projectPath, ModDevConfig config)
    {
        File.WriteAllText(DevConfigPath(projectPath),
            JsonSerializer.Serialize(config));
    }

    /// <summary>
    /// Only the first .csproj found is read, and the first &lt;Version&gt; element wins:
    /// "&lt;Version&gt;2.3.1&lt;/Version&gt;" yields "2.3.1". A project without one reports
    /// "1.0.0".
    /// </summary>
    private static string ReadVersionFromProject(string projectPath)
    {
        var csproj = Directory.GetFiles(projectPath, "*.csproj").FirstOrDefault();
        if (csproj is null) return "1.0.0";
        var text = File.ReadAllText(csproj);
        var match = Regex.Match(text, @"<Version>(.*?)</Version>");
        return match.Success ? match.Groups[1].Value : "1.0.0";
    }

    private void ApplyVersionToProject(SourceMod mod, string version)
    {
        var csproj = Directory.GetFiles(mod.ProjectPath, "*.csproj").FirstOrDefault();
        if (csproj is not null)
        {
            var xml = File.ReadAllText(csproj);
            // Replaces the text of every <Version> and <AssemblyVersion> element in the first
            // project file; elements that do not exist are not added.
            xml = Regex.Replace(xml, "<Version>.*?</Version>", $"<Version>{version}</Version>");
            xml = Regex.Replace(xml, "<AssemblyVersion>.*?</AssemblyVersion>", $"<AssemblyVersion>{version}</AssemblyVersion>");
            File.WriteAllText(csproj, xml);
            BuildOutput += $"→ {Path.GetFileName(csproj)}: Version → {version}\n";
        }

        // Also update source-level [BepInPlugin] version strings so the in-game
        // version check sees the bumped version (not just the server record).
        foreach (var sourceFile in Directory.GetFiles(mod.ProjectPath, "*.cs", SearchOption.AllDirectories))
        {
            var text = File.ReadAllText(sourceFile);
            // Group 1 spans "[BepInPlugin(" through the opening quote of the third string
            // argument, and group 2 the closing quote, parenthesis and bracket. So
            // [BepInPlugin("id", "Name", "1.0.0")] becomes [BepInPlugin("id", "Name", "2.0.0")];
            // only literal string arguments match.
            var updated = Regex.Replace(
                text,
                @"(\[BepInPlugin\s*\(\s*""[^""]*""\s*,\s*""[^""]*""\s*,\s*"")[^""]*(""\s*\)\])",
                "${1}" + version + "${2}");
            // Only files whose text actually changed are rewritten and logged.
            if (updated != text)
            {
                File.WriteAllText(sourceFile, updated);
                BuildOutput += $"→ {Path.GetFileName(sourceFile)}: BepInPlugin version → {version}\n";
            }
        }
    }

    [RelayCommand]
    private void ClearBuildLog() => BuildOutput = "";

    [RelayCommand]
    private async Task BuildModAsync(SourceMod mod)
    {
        // The guard is per mod, so different mods can build at the same time and share the one
        // log.
        if (mod.IsBuilding) return;
        mod.IsBuilding = true;
        mod.IsReadyToUpload = false;
        mod.Status = "Building...";
        var separator = new string('=', 60);
        BuildOutput += $"{separator}\n» Building {mod.Name}  v{mod.Version}\n{separator}\n";

        try
        {
            // The version is stamped into the project and sources before building so the built DLL
            // carries it.
            ApplyVersionToProject(mod, mod.Version);

            var psi = new ProcessStartInfo
            {
                FileName = "dotnet",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            psi.ArgumentList.Add("build");
            psi.ArgumentList.Add(mod.ProjectPath);
            psi.ArgumentList.Add("-c");
            psi.ArgumentList.Add("Release");
            using var process = Process.Start(psi) ?? throw new Exception("Failed to start dotnet build.");

            // Both streams are read while the process runs, before waiting on exit, so a full
            // output pipe cannot block the build.
            var stdoutTask = process.StandardOutput.ReadToEndAsync();
            var stderrTask = process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();

            var stdout = await stdoutTask;
            var stderr = await stderrTask;

            if (!string.IsNullOrWhiteSpace(stdout)) BuildOutput += stdout;
            if (!string.IsNullOrWhiteSpace(stderr)) BuildOutput += stderr;

            var exitCode = process.ExitCode;

            // A nonzero exit stops here: nothing is installed and IsReadyToUpload stays false.
            if (exitCode != 0)
            {
                BuildOutput += $"\n✗ Build failed (exit code {exitCode})\n";
                mod.Status = "Build Failed";
                return;
            }

            BuildOutput += "\n✓ Build succeeded\n";

            var binDir = Path.Combine(mod.ProjectPath, "bin", "Release");
            if (!Directory.Exists(binDir))
            {
                mod.Status = "bin/Release not found";
                return;
            }

            // Reference assemblies under a "ref" folder are excluded, and the most recently
            // written DLL anywhere under bin/Release is taken as the build output.
            var dllPath = Directory.GetFiles(binDir, "*.dll", SearchOption.AllDirectories)
                .Where(f => !f.Contains(Path.DirectorySeparatorChar + "ref" + Path.DirectorySeparatorChar))
                .OrderByDescending(File.GetLastWriteTime)
                .FirstOrDefault();

            if (dllPath is null)
            {
                mod.Status = "DLL not found after build";
                return;
            }

            // Install to BepInEx plugins
            var pluginsDest = Path.Combine(_settings.PluginsPath, Path.GetFileName(dllPath));
            // The new DLL overwrites any same-named plugin so the game loads the fresh build.
            File.Copy(dllPath, pluginsDest, overwrite: true);
            BuildOutput += $"→ Installed: {Path.GetFileName(dllPath)}\n";

            // Package as zip for server upload
            var pkgPath = Path.Combine(Path.GetTempPath(), $"{mod.Name}_{mod.Version}.zip");
            // ZipFile.Open in Create mode refuses an existing file, so a zip left from an earlier
            // build of the same name and version is deleted first.
            if (File.Exists(pkgPath)) File.Delete(pkgPath);
            using (var pkgArchive = ZipFile.Open(pkgPath, ZipArchiveMode.Create))
            {
                pkgArchive.CreateEntryFromFile(dllPath, Path.GetFileName(dllPath));
            }
            // Upload reads this path, so a mod can be published only after a successful build in
            // this session.
            mod.PackagedZipPath = pkgPath;
            BuildOutput += $"→ Packaged: {Path.GetFileName(pkgPath)}\n";

            mod.Status = $"Built v{mod.Version} ✓";
            mod.IsReadyToUpload = true;
            StatusText = $"Built and installed {mod.Name} v{mod.Version}";
        }
        catch (Exception ex)
        {
            BuildOutput += $"\n✗ Error: {ex.Message}\n";
            mod.Status = $"Error: {ex.Message}";
        }
        finally
        {
            mod.IsBuilding = false;
        }
    }

    [RelayCommand]
    private void OpenUploadPanel(SourceMod mod)
    {
        UploadingMod = mod;
        // The site id field is prefilled from the value read from the project's dev config, or
        // left blank.
        UploadSiteModIdText = mod.SiteModId?.ToString() ?? "";
        UploadChangelog = "";
        UploadStatusText = "";
        IsUploadPanelVisible = true;
    }

    [RelayCommand]
    private void CloseUploadPanel()
    {
        IsUploadPanelVisible = false;
        UploadingMod = null;
    }

    [RelayCommand]
    private async Task UploadModVersionAsync()
    {
        if (UploadingMod is null || string.IsNullOrWhiteSpace(UploadingMod.PackagedZipPath)) return;
        // The id must parse as an integer; surrounding spaces are trimmed first.
        if (!int.TryParse(UploadSiteModIdText.Trim(), out var siteModId))
        {
            UploadStatusText = "✗ Enter a valid numeric Mod ID";
            return;
        }
        if (_settings.UserSession?.IsValid != true)
        {
            UploadStatusText = "✗ Not logged in — sign in via the account tab first";
            return;
        }

        IsUploading = true;
        UploadStatusText = "Uploading...";
        try
        {
            // Persist the site ID next to the project source (.modmanager.json)
            // so the next upload or build doesn't make the dev look it up again.
            UploadingMod.SiteModId = siteModId;
            var devConfig = ReadDevConfig(UploadingMod.ProjectPath) ?? new ModDevConfig();
            devConfig.SiteModId = siteModId;
            SaveDevConfig(UploadingMod.ProjectPath, devConfig);

            // Fields mod_id, version, changelog and mod_file form the multipart body; the zip is
            // streamed from disk rather than read into memory.
            using var form = new MultipartFormDataContent();
            form.Add(new StringContent(siteModId.ToString()), "mod_id");
            form.Add(new StringContent(UploadingMod.Version), "version");
            form.Add(new StringContent(UploadChangelog), "changelog");
            await using var fileStream = File.OpenRead(UploadingMod.PackagedZipPath);
            var fileContent = new StreamContent(fileStream);
            fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
            form.Add(fileContent, "mod_file", Path.GetFileName(UploadingMod.PackagedZipPath));
            using var http = new System.Net.Http.HttpClient();
            http.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", _settings.UserSession.Token);
            http.Timeout = TimeSpan.FromMinutes(5);
            // A trailing slash on the server URL is removed before the action query string is
            // appended.
            var response = await http.PostAsync(
                _settings.ServerUrl.TrimEnd('/') + "?action=api_add_version", form);
            var body = await response.Content.ReadAsStringAsync();
            if (response.IsSuccessStatusCode)
            {
                UploadStatusText = $"✓ v{UploadingMod.Version} published!";
                UploadingMod.Status = $"Published v{UploadingMod.Version} ✓";
                BuildOutput += $"\n✓ Published v{UploadingMod.Version} to site (mod #{siteModId})\n";
            }
            else
            {
                // The raw response body is shown on failure so server-side error text reaches the
                // developer.
                UploadStatusText = $"✗ Server returned {(int)response.StatusCode}: {body}";
                BuildOutput += $"\n✗ Upload failed ({(int)response.StatusCode}): {body}\n";
            }
        }
        catch (Exception ex)
        {
            UploadStatusText = "✗ " + ex.Message;
            BuildOutput += $"\n✗ Upload error: {ex.Message}\n";
        }
        finally
        {
            IsUploading = false;
        }
    }

    // Configs Tab
    [RelayCommand]
    private void SelectConfigFile(ModConfigFile file)
    {
        // The file is parsed again on every selection, so reselecting it rereads disk and discards
        // edits not yet saved.
        SelectedConfigFile = file;
        var sections = _configEditorService.ParseConfig(file.FullPath);
        file.Sections = sections;
        ConfigSections.Clear();
        foreach (var s in sections)
            ConfigSections.Add(s);
    }

    [RelayCommand]
    private void SaveConfig()
    {
        if (SelectedConfigFile is null) return;
        // Writes the section objects the editor is bound to, so edits made in the UI are what gets
        // saved.
        _configEditorService.SaveConfig(SelectedConfigFile.FullPath, ConfigSections.ToList());
        StatusText = "Saved " + SelectedConfigFile.DisplayName;
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        // Shared by the Refresh command, the startup auto-install and the timer; a call during a
        // running refresh returns without doing anything.
        if (IsRefreshing) return;
        IsRefreshing = true;
        HasError = false;
        ErrorMessage = "";
        StatusText = "Fetching mod list from server...";
        // The list is emptied before fetching, so it stays empty until the server or the cache
        // responds.
        Mods.Clear();

        try
        {
            // AuthToken is null for guests, so the fetch is made without a token in that case.
            var response = await _serverService.FetchModsAsync(_settings.ServerUrl, AuthToken);
            _cacheService.SaveMods(response);
            PopulateModList(response);
            IsOffline = false;
            OfflineBannerText = "";
            StatusText = $"Found {Mods.Count} mods — {InstalledCount} installed, {UpdateCount} updates available";

            // Auto-install a mod requested at startup
            if (_autoInstallModId.HasValue)
            {
                // The requested id is dropped by the first refresh that lists the mod, so later
                // refreshes and timer ticks install nothing. It acts only while the mod reports
                // CanInstall.
                var mod = Mods.FirstOrDefault(m => m.ServerMod.Id == _autoInstallModId.Value);
                if (mod is not null) _autoInstallModId = null;
                if (mod is not null && mod.CanInstall)
                {
                    ActiveRoute = "Browse";
                    SelectedMod = mod;
                    // Awaited inside the refresh, so IsRefreshing stays true during the install
                    // and timer ticks cannot start another refresh meanwhile.
                    await InstallModAsync(mod);
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception in the try block, including one from reconciling the manifest, lands
            // here and tries the cached list.
            var cached = _cacheService.LoadMods();
            if (cached.HasValue)
            {
                PopulateModList(cached.Value.Data);
                IsOffline = true;
                OfflineBannerText = "No connection — showing cached mod list from " + FormatAge(cached.Value.CachedAt);
                // With cached data the error state is cleared, since offline mode is shown through
                // the banner rather than as an error.
                HasError = false;
                ErrorMessage = "";
                StatusText = $"Offline — {Mods.Count} cached mods";
            }
            else
            {
                HasError = true;
                ErrorMessage = $"Failed to fetch mods: {ex.Message}";
                StatusText = "Error fetching mods";
            }
        }
        finally
        {
            IsRefreshing = false;
        }
    }

    /// <summary>
    /// Reconciles the local manifest with the server catalogue and the DLLs
    /// actually present in the plugins folder. Server mods are matched by
    /// their recorded files or, failing that, by fuzzy name matching; mods
    /// no longer on the server become unlisted; unlisted entries whose files
    /// are gone or already claimed are dropped; remaining unclaimed DLLs are
    /// added as local mods.
    /// </summary>
    private InstalledModManifest SyncManifestWithDisk(InstalledModManifest manifest, ModInfo[] serverMods, string pluginsPath)
    {
        // Without a plugins folder the manifest is returned unchanged and not saved.
        if (!Directory.Exists(pluginsPath)) return manifest;

        var workingList = manifest.Mods.ToList();
        // Linux file systems are case-sensitive, so paths compare ordinally there and
        // case-insensitively elsewhere.
        var pathComp = RuntimeInformation.IsOSPlatform(OSPlatform.Linux)
            ? StringComparison.Ordinal
            : StringComparison.OrdinalIgnoreCase;
        var claimedPaths = new HashSet<string>(RuntimeInformation.IsOSPlatform(OSPlatform.Linux)
            ? StringComparer.Ordinal
            : StringComparer.OrdinalIgnoreCase);

        // Parse metadata once up front for every DLL (enabled or disabled).
        var dllFiles = Directory
            .GetFiles(pluginsPath, "*.dll", SearchOption.AllDirectories)
            .Concat(Directory.GetFiles(pluginsPath, "*.dll.old", SearchOption.AllDirectories))
            .ToList();
        // Each DLL's metadata is read once here and reused for every server mod below.
        var diskDlls = dllFiles.Select(f => ExtractDllMetadata(f, pluginsPath)).ToList();

        var serverModIds = new HashSet<int>(serverMods.Select(s => s.Id));

        foreach (var serverMod in serverMods)
        {
            var installed = workingList.FirstOrDefault(m => m.ModId == serverMod.Id);
            var matched = false;
            string? foundDllPath = null;
            string? detectedVersion = null;

            // Matching through recorded files succeeds if any recorded file, DLL or not, exists in
            // plain or ".old" form.
            if (installed is not null && installed.ExtractedFiles is { Length: > 0 })
            {
                matched = installed.ExtractedFiles.Any(f =>
                {
                    // Normalise separators: the manifest may store forward
                    // slashes while Path.Combine expects the OS separator.
                    var norm = f.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
                    var full = Path.Combine(pluginsPath, norm);
                    return File.Exists(full) || File.Exists(full + ".old");
                });

                if (matched)
                {
                    foundDllPath = installed.ExtractedFiles
                        .Where(f => f.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                        .Select(f =>
                        {
                            var norm = f.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
                            return Path.Combine(pluginsPath, norm);
                        })
                        .FirstOrDefault(f => File.Exists(f) || File.Exists(f + ".old"));

                    if (foundDllPath is not null)
                    {
                        // A disabled DLL is listed under its ".old" path.
                        detectedVersion = diskDlls
                            .FirstOrDefault(d => string.Equals(d.Path, foundDllPath, pathComp) ||
                                                 string.Equals(d.Path, foundDllPath + ".old", pathComp))?.PluginVersion;
                    }
                }
            }
            else
            {
                // Used when there is no manifest entry for this server id, or one with no recorded
                // files. Names are normalised first: "My Mod" becomes "mymod".
                var serverNameNorm = NormalizeForMatch(serverMod.Name);
                var expectedDllNameNorm = NormalizeForMatch(Path.GetFileNameWithoutExtension(serverMod.FileName));

                // The first unclaimed DLL in scan order that passes any test wins, not the closest
                // one. Edit distances of up to 3 against the server name, or 2 against the
                // expected file name, count: "MyModd.dll" gives "mymodd", one edit from "mymod",
                // so it matches.
                var bestMatch = diskDlls.FirstOrDefault(d =>
                    !claimedPaths.Contains(d.Path) &&
                    (d.FileNameNorm == serverNameNorm ||
                     d.FileNameNorm == expectedDllNameNorm ||
                     (!string.IsNullOrEmpty(d.PluginNameNorm) &&
                      (d.PluginNameNorm == serverNameNorm || ComputeLevenshteinDistance(d.PluginNameNorm, serverNameNorm) <= 3)) ||
                     ComputeLevenshteinDistance(d.FileNameNorm, serverNameNorm) <= 3 ||
                     ComputeLevenshteinDistance(d.FileNameNorm, expectedDllNameNorm) <= 2));

                if (bestMatch is not null)
                {
                    matched = true;
                    // A disabled DLL is claimed and recorded in its enabled form, as a recorded
                    // file is, so the next sync finds it through the recorded path.
                    foundDllPath = bestMatch.Path.EndsWith(".old", StringComparison.OrdinalIgnoreCase)
                        ? bestMatch.Path.Substring(0, bestMatch.Path.Length - 4)
                        : bestMatch.Path;
                    detectedVersion = bestMatch.PluginVersion;
                }
            }

            if (matched)
            {
                // Claiming here keeps later server mods from fuzzy-matching the same DLL. It also
                // lets the unlisted pass below drop a local entry for a file that a server mod now
                // owns. Both forms are claimed, as below, so a disabled DLL is not listed again.
                if (foundDllPath is not null) { claimedPaths.Add(foundDllPath); claimedPaths.Add(foundDllPath + ".old"); }

                if (installed is null)
                {
                    // Versions read from the DLL win over the server version, so an outdated local
                    // copy shows its own version. The install time comes from whichever form of
                    // the file exists.
                    workingList.Add(new InstalledMod
                    {
                        ModId = serverMod.Id,
                        Name = serverMod.Name,
                        FileName = serverMod.FileName,
                        Version = !string.IsNullOrWhiteSpace(detectedVersion) ? detectedVersion : serverMod.Version,
                        InstalledAt = foundDllPath is not null ? File.GetLastWriteTimeUtc(File.Exists(foundDllPath) ? foundDllPath : foundDllPath + ".old") : DateTime.UtcNow,
                        ExtractedFiles = foundDllPath is not null ? new[] { Path.GetRelativePath(pluginsPath, foundDllPath) } : Array.Empty<string>()
                    });
                }
                else
                {
                    // An existing entry takes the version found on disk, so a DLL replaced by hand
                    // updates the recorded version.
                    if (!string.IsNullOrWhiteSpace(detectedVersion) && detectedVersion != installed.Version)
                    {
                        installed.Version = detectedVersion;
                    }
                    if ((installed.ExtractedFiles is null || installed.ExtractedFiles.Length == 0) && foundDllPath is not null)
                    {
                        installed.ExtractedFiles = new[] { Path.GetRelativePath(pluginsPath, foundDllPath) };
                    }
                }
            }
            else
            {
                // A server mod whose files are gone and which matched nothing loses its entry and
                // shows as not installed. Unlisted entries with the same id are left for the later
                // pass.
                if (installed is not null && !installed.IsUnlisted)
                {
                    workingList.Remove(installed);
                }
            }
        }

        // Entries whose server id is no longer in the catalogue become local entries with id 0, so
        // they then go through the unlisted pass like any other local mod.
        var obsoleteMods = workingList
            .Where(m => !m.IsUnlisted && m.ModId != 0 && !serverModIds.Contains(m.ModId))
            .ToList();

        foreach (var m in obsoleteMods)
        {
            m.IsUnlisted = true;
            m.ModId = 0;
        }

        // Each unlisted entry is dropped if a server mod now claims its file, or if none of its
        // files exist; survivors claim their files so the last pass does not list them twice.
        var unlistedMods = workingList.Where(m => m.IsUnlisted).ToList();

        foreach (var m in unlistedMods)
        {
            bool alreadyClaimed;
            if (m.ExtractedFiles is not null && m.ExtractedFiles.Length > 0)
            {
                alreadyClaimed = m.ExtractedFiles.Any(f =>
                {
                    var norm = f.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
                    var full = Path.Combine(pluginsPath, norm);
                    return claimedPaths.Contains(full) || claimedPaths.Contains(full + ".old");
                });
            }
            else
            {
                // Entries without recorded files are checked by FileName alone.
                var fullPath = Path.Combine(pluginsPath, m.FileName);
                alreadyClaimed = claimedPaths.Contains(fullPath) || claimedPaths.Contains(fullPath + ".old");
            }

            if (alreadyClaimed)
            {
                workingList.Remove(m);
                continue;
            }

            var stillExists = false;
            if (m.ExtractedFiles is not null && m.ExtractedFiles.Length > 0)
            {
                foreach (var f in m.ExtractedFiles)
                {
                    var norm = f.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
                    var full = Path.Combine(pluginsPath, norm);
                    if (File.Exists(full) || File.Exists(full + ".old"))
                    {
                        stillExists = true;
                        claimedPaths.Add(full);
                        claimedPaths.Add(full + ".old");
                    }
                }
            }

            if (!stillExists)
            {
                var fullPath = Path.Combine(pluginsPath, m.FileName);
                if (File.Exists(fullPath) || File.Exists(fullPath + ".old"))
                {
                    stillExists = true;
                    claimedPaths.Add(fullPath);
                    claimedPaths.Add(fullPath + ".old");
                }
            }

            if (!stillExists)
            {
                workingList.Remove(m);
            }
        }

        // Every DLL still unclaimed becomes a new local entry. If both "X.dll" and "X.dll.old" are
        // unclaimed, the first one adds an entry and the second is skipped by the file name check
        // below.
        var unclaimed = diskDlls.Where(d => !claimedPaths.Contains(d.Path)).ToList();
        foreach (var d in unclaimed)
        {
            var fileName = Path.GetFileName(d.Path);
            if (fileName.EndsWith(".old", StringComparison.OrdinalIgnoreCase))
            {
                fileName = fileName.Substring(0, fileName.Length - 4);
            }

            // An entry with the same file name, in any case, already covers this DLL.
            if (workingList.Any(m => string.Equals(m.FileName, fileName, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            // The stored relative path has any ".old" suffix removed, so a disabled DLL is
            // recorded under its enabled name.
            var relativePath = Path.GetRelativePath(pluginsPath, d.Path);
            if (relativePath.EndsWith(".old", StringComparison.OrdinalIgnoreCase))
            {
                relativePath = relativePath.Substring(0, relativePath.Length - 4);
            }

            workingList.Add(new InstalledMod
            {
                ModId = 0,
                Name = !string.IsNullOrEmpty(d.PluginName) ? d.PluginName : Path.GetFileNameWithoutExtension(d.Path),
                FileName = fileName,
                Version = d.PluginVersion,
                InstalledAt = File.GetLastWriteTimeUtc(d.Path),
                IsUnlisted = true,
                ExtractedFiles = new[] { relativePath }
            });
        }

        // The reconciled list is saved on every run where the plugins folder exists, whether or
        // not anything changed.
        manifest.Mods = workingList.ToArray();
        _settingsService.SaveManifest(manifest);
        return manifest;
    }

    /// <summary>
    /// Normalizes a plugin/mod name to lowercase alphanumeric characters only (e.g., "MyMod v1" -> "mymodv1").
    /// </summary>
    private static string NormalizeForMatch(string text)
    {
        // Null or whitespace-only input yields an empty string, which callers treat as "no name".
        // Letters outside ASCII count as letters and are kept.
        if (string.IsNullOrWhiteSpace(text)) return "";
        return new string(text.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
    }

    /// <summary>
    /// Extracts metadata from a plugin DLL: the DLL filename, the [BepInPlugin] Name, and the [BepInPlugin] Version (using MetadataLoadContext).
    /// Falls back to the file version info if no plugin version is found; otherwise the version stays empty.
    /// </summary>
    private static DllMetadata ExtractDllMetadata(string dllPath, string pluginsPath)
    {
        var pluginVersion = "";
        var pluginName = "";

        try
        {
            // MetadataLoadContext needs the core library and anything the plugin references to be
            // resolvable, so the resolver gets the plugin, the runtime's DLLs and, if present, the
            // loader's core DLLs; duplicates are removed.
            var coreAssemblyPath = typeof(object).Assembly.Location;
            var paths = new List<string> { dllPath, coreAssemblyPath };
            var runtimeDir = RuntimeEnvironment.GetRuntimeDirectory();
            paths.AddRange(Directory.GetFiles(runtimeDir, "*.dll"));

            // Also include BepInEx core DLLs from the BepInEx directory (beside plugins) if available
            var gameRoot = Path.GetDirectoryName(pluginsPath);
            if (gameRoot is not null)
            {
                var bepInCore = Path.Combine(gameRoot, "core");
                if (Directory.Exists(bepInCore))
                {
                    paths.AddRange(Directory.GetFiles(bepInCore, "*.dll"));
                }
            }

            using var metadataContext = new MetadataLoadContext(new PathAssemblyResolver(paths.Distinct()));
            // The assembly is only inspected as metadata and not executed; disposing the context
            // releases the file.
            var asm = metadataContext.LoadFromAssemblyPath(dllPath);

            foreach (var type in asm.GetTypes())
            {
                // The attribute is matched by type name only, so any type called BepInPlugin
                // counts; its second and third constructor arguments are taken as name and
                // version. The first type carrying it wins.
                var attr = type.GetCustomAttributesData()
                    .FirstOrDefault(a => a.AttributeType.Name == "BepInPlugin");

                if (attr is not null && attr.ConstructorArguments.Count >= 3)
                {
                    pluginName = attr.ConstructorArguments[1].Value?.ToString() ?? "";
                    pluginVersion = attr.ConstructorArguments[2].Value?.ToString() ?? "";
                    break;
                }
            }
        }
        catch
        {
            // Defensive fallback if parsing fails
        }

        // If BepInPlugin was not found or version is blank, fallback to FileVersionInfo
        if (string.IsNullOrWhiteSpace(pluginVersion))
        {
            try
            {
                var info = FileVersionInfo.GetVersionInfo(dllPath);
                if (!string.IsNullOrWhiteSpace(info.FileVersion) && info.FileVersion != "1.0.0.0" && info.FileVersion != "0.0.0.0")
                {
                    pluginVersion = info.FileVersion.Split(new[] { ' ', '+', '-' })[0].Trim();
                }
            }
            catch
            {
                // Keep pluginVersion empty for now
            }
        }

        var fileNameNorm = NormalizeForMatch(Path.GetFileNameWithoutExtension(dllPath));
        var pluginNameNorm = NormalizeForMatch(pluginName);

        return new DllMetadata(dllPath, fileNameNorm, pluginNameNorm, pluginVersion, pluginName);
    }

    /// <summary>
    /// FileNameNorm and PluginNameNorm are the NormalizeForMatch forms used for fuzzy matching;
    /// PluginName keeps the original text for display.
    /// </summary>
    private record DllMetadata(string Path, string FileNameNorm, string PluginNameNorm, string PluginVersion, string PluginName);

    /// <summary>
    /// Classic edit distance with unit cost for insert, delete and substitute, kept in two rows: v0
    /// is the previous row and v1 the current one. An empty string is as far from the other as the
    /// other's length. "mymod" and "mymods" differ by 1, "kitten" and "sitting" by 3.
    /// </summary>
    private static int ComputeLevenshteinDistance(string s, string t)
    {
        if (string.IsNullOrEmpty(s)) return string.IsNullOrEmpty(t) ? 0 : t.Length;
        if (string.IsNullOrEmpty(t)) return s.Length;

        var v0 = new int[t.Length + 1];
        var v1 = new int[t.Length + 1];
        
        for (var i = 0; i < v0.Length; i++) v0[i] = i;

        for (var i = 0; i < s.Length; i++)
        {
            v1[0] = i + 1;
            for (var j = 0; j < t.Length; j++)
            {
                var cost = (s[i] == t[j]) ? 0 : 1;
                v1[j + 1] = Math.Min(Math.Min(v1[j] + 1, v0[j + 1] + 1), v0[j] + cost);
            }
            for (var j = 0; j < v0.Length; j++) v0[j] = v1[j];
        }
        return v1[t.Length];
    }

    [RelayCommand]
    private async Task InstallModAsync(ModItemViewModel modVm)
    {
        // The guard stops a second click on a row that is already busy or not installable; no
        // plugins path means no install at all.
        if (!modVm.CanInstall) return;
        if (string.IsNullOrEmpty(_settings.PluginsPath)) return;

        modVm.IsWorking = true;
        modVm.Status = ModStatus.Installing;
        modVm.Progress = 0;
        modVm.StatusMessage = "Downloading...";

        var progress = new Progress<double>(p =>
        {
            // The service reports progress from 0 to 1; 0.42 shows as 42 and "Downloading... 42%".
            modVm.Progress = p * 100;
            modVm.StatusMessage = $"Downloading... {p * 100:F0}%";
        });

        try
        {
            if (!string.IsNullOrWhiteSpace(modVm.Requirements))
            {
                // Requirements are a comma-separated list of mod names or server ids, trimmed and
                // with empty entries dropped: "BepInExPack, 12" names one mod by name and one by
                // id.
                var reqs = modVm.Requirements.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                foreach (var req in reqs)
                {
                    var depMod = Mods.FirstOrDefault(m =>
                        m.Name.Equals(req, StringComparison.OrdinalIgnoreCase) ||
                        m.ServerMod.Id.ToString() == req);
                    // Each requirement found in the list and not yet installed is installed first,
                    // through this same command; unknown requirements are skipped without notice.
                    if (depMod is not null && !depMod.IsInstalled && depMod.CanInstall)
                    {
                        StatusText = $"Installing dependency: {depMod.Name}...";
                        await InstallModAsync(depMod);
                    }
                }
            }

            await _installService.InstallModAsync(
                modVm.ServerMod, _settings.PluginsPath, progress, default, AuthToken);

            // After installing, the manifest is read back and the row is refreshed from the entry
            // for this mod id, which also sets its status.
            var manifest = _settingsService.LoadManifest();
            var installed = manifest.Mods.FirstOrDefault(m => m.ModId == modVm.ServerMod.Id);
            modVm.Refresh(installed);
            modVm.StatusMessage = "Installed";
            UpdateCounts();

            StatusText = $"Installed {modVm.Name} v{modVm.ServerVersion}";
        }
        catch (Exception ex)
        {
            modVm.Status = ModStatus.Error;
            modVm.StatusMessage = $"Error: {ex.Message}";
            StatusText = $"Failed to install {modVm.Name}";
        }
        finally
        {
            modVm.IsWorking = false;
        }
    }

    [RelayCommand]
    private async Task InstallAllUpdatesAsync()
    {
        // The candidates are fixed before any install runs, so state changes during the loop do
        // not alter which mods are processed.
        var toUpdate = Mods.Where(m => m.Status == ModStatus.UpdateAvailable && m.CanInstall).ToList();
        if (toUpdate.Count == 0) return;

        StatusText = $"Updating {toUpdate.Count} mods...";
        // Installs run one after another, each awaited, so downloads never overlap.
        foreach (var mod in toUpdate)
        {
            await InstallModAsync(mod);
        }
        StatusText = $"Updated {toUpdate.Count} mods";
    }

    [RelayCommand]
    private void LaunchGame()
    {
        StatusText = "Launching via Steam...";
        // This id is used only when the game folder has no steam_appid.txt holding a parsable
        // integer.
        var appId = 1674200; // default SOLROREL game
        if (!string.IsNullOrEmpty(_settings.GamePath))
        {
            var steamIdFile = Path.Combine(_settings.GamePath, "steam_appid.txt");
            if (File.Exists(steamIdFile) && int.TryParse(File.ReadAllText(steamIdFile).Trim(), out var id))
                appId = id;
        }
        // If the Steam launch fails, the service tries starting the game directly from the saved
        // game path.
        var (success, error) = _launcherService.LaunchViaSteam(appId);
        if (!success)
        {
            (success, error) = _launcherService.Launch(_settings.GamePath);
        }
        StatusText = success ? "Game launched via Steam!" : $"Launch failed: {error}";
    }

    [RelayCommand]
    private void DeleteMod(ModItemViewModel mod)
    {
        // The row stays in the list with no installed state, so it shows as not installed rather
        // than disappearing.
        _installService.UninstallMod(mod.ServerMod, _settings.PluginsPath);
        mod.Refresh(null);
        UpdateCounts();
        StatusText = $"Deleted {mod.Name}";
    }

    [RelayCommand]
    private void ToggleMod(ModItemViewModel mod)
    {
        // Only mods with recorded files can be toggled; local rows without them are ignored.
        if (mod.InstalledState?.ExtractedFiles is null) return;
        var wantEnabled = !mod.IsEnabled;

        foreach (var file in mod.InstalledState.ExtractedFiles)
        {
            // Only DLLs are renamed; other recorded files stay in place.
            if (!file.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) continue;
            var active = Path.Combine(_settings.PluginsPath, file);
            var disabled = active + ".old";
            try
            {
                // Disabling adds ".old" to the DLL name and enabling removes it; the reconcile and
                // list building read enabled state from these names.
                if (wantEnabled && File.Exists(disabled))
                    File.Move(disabled, active);
                else if (!wantEnabled && File.Exists(active))
                    File.Move(active, disabled);
            }
            catch { /* locked by game process — skip */ }
        }
        // The flag takes the requested state after the loop, even for files that were skipped.
        mod.IsEnabled = wantEnabled;
    }

    [RelayCommand]
    private void OpenPluginsFolder()
    {
        try
        {
            // Any failure to open the folder, such as a missing path, is swallowed silently.
            Process.Start(new ProcessStartInfo
            {
                FileName = _settings.PluginsPath,
                UseShellExecute = true
            });
        }
        catch { }
    }

    public ObservableCollection<ModItemViewModel> FilteredMods
    {
        get
        {
            // Matching is case-insensitive on name or description; a blank filter keeps every mod.
            var filtered = string.IsNullOrWhiteSpace(FilterText)
                ? Mods
                : new ObservableCollection<ModItemViewModel>(
                    Mods.Where(m => m.Name.Contains(FilterText, StringComparison.OrdinalIgnoreCase) ||
                                    m.Description.Contains(FilterText, StringComparison.OrdinalIgnoreCase)));

            // A new collection is built on every read. Names containing "BepInEx" sort first
            // because true orders before false in a descending sort, then rows sort by name.
            return new ObservableCollection<ModItemViewModel>(
                filtered.OrderByDescending(m => m.Name.Contains("BepInEx", StringComparison.OrdinalIgnoreCase))
                        .ThenBy(m => m.Name)
                        .ToList());
        }
    }

    /// <summary>
    /// These are lazy queries over Mods; the UI re-reads them when UpdateCounts raises their change
    /// notifications.
    /// </summary>
    public IEnumerable<ModItemViewModel> LibraryMods => Mods.Where(m => m.IsInstalled);
    public IEnumerable<ModItemViewModel> UpdateMods => Mods.Where(m => m.IsUpdateAvailable);

    /// <summary>Whether the app is running on a Linux host.</summary>
    public bool IsLinux { get; } = RuntimeInformation.IsOSPlatform(OSPlatform.Linux);

    private void UpdateCounts()
    {
        // Recounts from the rows and raises the derived lists so every tab shows the same figures.
        InstalledCount = Mods.Count(m => m.IsInstalled);
        UpdateCount = Mods.Count(m => m.IsUpdateAvailable);
        OnPropertyChanged(nameof(FilteredMods));
        OnPropertyChanged(nameof(LibraryMods));
        OnPropertyChanged(nameof(UpdateMods));
    }

    private void CheckBepInEx()
    {
        // With no game path the previous detection result is left as it is.
        if (string.IsNullOrEmpty(GamePath)) return;
        var corePath = Path.Combine(GamePath, "BepInEx", "core", "BepInEx.dll");
        var winhttp = Path.Combine(GamePath, "winhttp.dll");
        // Either the loader's core DLL or the winhttp.dll proxy in the game root counts as
        // installed.
        BepInExInstalled = File.Exists(corePath) || File.Exists(winhttp);
    }

    /// <summary>
    /// Expects a UTC time. Under 2 minutes gives "just now", 90 minutes gives "1 hours ago" because
    /// the hours are truncated, 3 days gives "3 days ago", and a week or more shows a local month
    /// and day.
    /// </summary>
    private static string FormatAge(DateTime utcTime)
    {
        var age = DateTime.UtcNow - utcTime;
        if (age.TotalMinutes < 2) return "just now";
        if (age.TotalHours < 1) return $"{(int)age.TotalMinutes} minutes ago";
        if (age.TotalDays < 1) return $"{(int)age.TotalHours} hours ago";
        if (age.TotalDays < 7) return $"{(int)age.TotalDays} days ago";
        return utcTime.ToLocalTime().ToString("MMM d");
    }
}
