using System.Diagnostics;

namespace ModManager.Services;

/// <summary>
/// Starts the game, through Steam or straight from its folder. Each call reports failure as a
/// result rather than throwing.
/// </summary>
public class GameLauncherService
{
    public (bool success, string error) LaunchViaSteam(int appId)
    {
        try
        {
            // The desktop hands the steam:// address to the Steam client.
            Process.Start(new ProcessStartInfo { FileName = $"steam://rungameid/{appId}", UseShellExecute = true });
            return (true, "");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Starts the first .exe in the game folder, by name, with the folder as working directory.
    /// </summary>
    public (bool success, string error) Launch(string gamePath)
    {
        if (string.IsNullOrEmpty(gamePath) || !Directory.Exists(gamePath))
            return (false, "Game folder not found.");
        var exe = Directory.GetFiles(gamePath, "*.exe").Order().FirstOrDefault();
        if (exe is null)
            return (false, "No game executable in " + gamePath);
        try
        {
            Process.Start(new ProcessStartInfo { FileName = exe, WorkingDirectory = gamePath, UseShellExecute = false });
            return (true, "");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }
}
