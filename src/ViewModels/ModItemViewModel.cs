/*
 * Wraps one mod from the server list together with its local install state and derives a display
 * status from the two. The constructor stores the server entry and calls Refresh, which callers
 * can repeat with new install data to recompute Status and InstalledVersion. Labels, visibility
 * flags and CanInstall have no backing fields: they are computed from Status or IsWorking and rely
 * on the generated change hooks at the end of the class to raise their notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ModManager.Models;
using System;
using System.Diagnostics.CodeAnalysis;

namespace ModManager.ViewModels;

public partial class ModItemViewModel : ViewModelBase
{
    public ModInfo ServerMod { get; }

    [ObservableProperty]
    private ModStatus _status;

    [ObservableProperty]
    private string _installedVersion = "";

    [ObservableProperty]
    private double _progress;

    [ObservableProperty]
    private bool _isWorking;

    [ObservableProperty]
    private string _statusMessage = "";

    [ObservableProperty]
    private bool _isEnabled = true;

    public ModItemViewModel(ModInfo serverMod, InstalledMod? installed)
    {
        ServerMod = serverMod;
        // ServerMod must be assigned first, because Refresh reads ServerMod.Version.
        Refresh(installed);
    }

    public InstalledMod? InstalledState { get; private set; }

    public void Refresh(InstalledMod? installed)
    {
        InstalledState = installed;
        if (installed == null)
        {
            Status = ModStatus.NotInstalled;
            InstalledVersion = "";
        }
        else
        {
            InstalledVersion = installed.Version;
            // Unlisted installs never show an update, whatever version the server lists.
            if (installed.IsUnlisted)
            {
                Status = ModStatus.Installed;
            }
            else
            {
                // Server "1.2.0" against installed "1.10.0" parses as 1.2 < 1.10, so the mod stays
                // Installed.
                Status = IsNewerVersion(ServerMod.Version, installed.Version)
                    ? ModStatus.UpdateAvailable
                    : ModStatus.Installed;
            }
        }
        // The generated Status setter does nothing when the value is unchanged, so these are
        // raised here on every Refresh.
        OnPropertyChanged(nameof(IsInstalledActionVisible));
        OnPropertyChanged(nameof(IsInstallButtonVisible));
        OnPropertyChanged(nameof(VirusTotalUrl));
    }

    public string Name => ServerMod.Name;
    public string Description => ServerMod.Description;
    public string ServerVersion => ServerMod.Version;
    public string Changelog => ServerMod.Changelog;
    public int Downloads => ServerMod.Downloads;
    /// <summary>
    /// Escaping keeps spaces or reserved characters in the file name inside one search path
    /// segment.
    /// </summary>
    public string VirusTotalUrl => "https://www.virustotal.com/gui/search/" + Uri.EscapeDataString(ServerMod.FileName);
    /// <summary>
    /// A null Requirements value yields an empty string.
    /// </summary>
    public string Requirements => (ServerMod.Requirements ?? "").Trim();
    public string StatusLabel => Status switch
    {
        ModStatus.Installed => "Installed",
        ModStatus.UpdateAvailable => "Update Available",
        ModStatus.Installing => "Installing...",
        ModStatus.Error => "Error",
        _ => "Not Installed"
    };

    /// <summary>
    /// Error and NotInstalled both fall through to "Install".
    /// </summary>
    public string ButtonLabel => Status switch
    {
        ModStatus.Installed => "Reinstall",
        ModStatus.UpdateAvailable => "Update",
        ModStatus.Installing => "Installing...",
        _ => "Install"
    };

    public bool CanInstall => !IsWorking && Status != ModStatus.Installing;
    public bool ShowProgress => IsWorking;
    public bool IsUpdateAvailable => Status == ModStatus.UpdateAvailable;
    public bool IsInstalled => Status is ModStatus.Installed or ModStatus.UpdateAvailable;
    public bool IsInstalledActionVisible => Status == ModStatus.Installed;
    /// <summary>
    /// Exactly the complement of IsInstalledActionVisible, so only one of the two actions is shown.
    /// </summary>
    public bool IsInstallButtonVisible => Status != ModStatus.Installed;

    private static bool IsNewerVersion(string serverVer, string installedVer)
    {
        // Version.TryParse needs at least major.minor, so a value like "2" fails and falls through
        // to the string comparison.
        if (Version.TryParse(serverVer, out var sv) && Version.TryParse(installedVer, out var iv))
            return sv > iv;
        // If either side fails to parse, any difference other than letter case counts as newer,
        // even when the installed one is later.
        return !string.Equals(serverVer, installedVer, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Any new property computed from Status must be raised here, or bound views will not update.
    /// </summary>
    partial void OnStatusChanged(ModStatus value)
    {
        OnPropertyChanged(nameof(StatusLabel));
        OnPropertyChanged(nameof(ButtonLabel));
        OnPropertyChanged(nameof(IsUpdateAvailable));
        OnPropertyChanged(nameof(IsInstalled));
        OnPropertyChanged(nameof(IsInstalledActionVisible));
        OnPropertyChanged(nameof(IsInstallButtonVisible));
        OnPropertyChanged(nameof(CanInstall));
    }

    /// <summary>
    /// ShowProgress reads IsWorking, so it is raised with CanInstall when IsWorking changes.
    /// </summary>
    partial void OnIsWorkingChanged(bool value)
    {
        OnPropertyChanged(nameof(CanInstall));
        OnPropertyChanged(nameof(ShowProgress));
    }
}
