using Avalonia.Headless.XUnit;
using ModManager.Models;
using ModManager.Services;
using ModManager.ViewModels;

namespace ModManager.Tests;

public class BackupTests
{
    /// <summary>
    /// A main window on the Backup route for a game folder holding a plugin, a config and an
    /// installed.json.
    /// </summary>
    private static (MainWindowViewModel vm, string game) Start(string serverUrl)
    {
        TestEnvironment.NewProfile();
        var game = TestEnvironment.NewGameFolder();
        File.WriteAllText(Path.Combine(game, "BepInEx", "plugins", "CoreLibrary.dll"), "core");
        Directory.CreateDirectory(Path.Combine(game, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(game, "BepInEx", "config", "core.cfg"), "[General]\nSpeed = 1\n");
        // One manifest entry, so a backup of this folder is expected to report a mod count of 1.
        new SettingsService().SaveManifest(new InstalledModManifest { Mods = [new InstalledMod { ModId = 1, Name = "Core Library" }] });
        var vm = TestEnvironment.MainViewModel(new AppSettings { GamePath = game, ServerUrl = serverUrl, FirstRun = false });
        vm.NavigateCommand.Execute("Backup");
        TestEnvironment.Pump();
        return (vm, game);
    }

    [AvaloniaFact]
    public async Task Signed_out_a_backup_is_created_listed_restored_and_deleted()
    {
        // No session is set, so this test expects local-only results: a status with no upload and
        // the LOCAL STORAGE label.
        var (vm, game) = Start("http://127.0.0.1:1/index.php");
        var config = Path.Combine(game, "BepInEx", "config", "core.cfg");
        vm.BackupLabel = "Before update";
        await vm.CreateBackupCommand.ExecuteAsync(null);
        TestEnvironment.Pump();
        Assert.Equal("Backup created: Before update", vm.BackupStatusText);
        var backup = Assert.Single(vm.Backups);
        Assert.Equal((1, false), (backup.ModCount, backup.IsCloudOnly));
        Assert.Equal("LOCAL STORAGE", vm.StorageLabel);
        // The size is checked by pattern, not value: any positive byte count followed by " B
        // used".
        Assert.Matches("^[1-9][0-9]* B used$", vm.StorageUsedText);

        // The config is overwritten and the plugin deleted so that the restore is seen to bring
        // both back.
        File.WriteAllText(config, "changed");
        File.Delete(Path.Combine(game, "BepInEx", "plugins", "CoreLibrary.dll"));
        await vm.RestoreBackupCommand.ExecuteAsync(backup);
        TestEnvironment.Pump();
        Assert.Equal(("Restore complete — restart the game.", 100.0), (vm.BackupStatusText, vm.BackupProgress));
        Assert.Equal("[General]\nSpeed = 1\n", File.ReadAllText(config));
        Assert.True(File.Exists(Path.Combine(game, "BepInEx", "plugins", "CoreLibrary.dll")));

        vm.OpenBackupsFolderCommand.Execute(null);
        Assert.True(TestEnvironment.WasOpened(vm.BackupFolderPath));
        vm.DeleteBackupCommand.Execute(backup);
        TestEnvironment.Pump();
        Assert.Empty(vm.Backups);
        Assert.Equal("0 B used", vm.StorageUsedText);

        await vm.CreateBackupCommand.ExecuteAsync(null);
        // A second backup, made without setting the label again, is expected to get a label
        // beginning with today's local date.
        Assert.StartsWith($"Backup {DateTime.Now:yyyy-MM-dd}", Assert.Single(vm.Backups).Label);
    }

    [AvaloniaFact]
    public async Task Signed_in_a_backup_is_uploaded_then_restored_from_and_deleted_on_the_server()
    {
        await using var server = await StandIn.StartAsync();
        var (vm, game) = Start(server.Url);
        await vm.LoginWithDiscordCommand.ExecuteAsync(null);
        await vm.CreateBackupCommand.ExecuteAsync(null);
        TestEnvironment.Pump();
        var backup = Assert.Single(vm.Backups);
        Assert.Equal("Backup created and uploaded: " + backup.Label, vm.BackupStatusText);
        Assert.Equal(("CLOUD STORAGE", "0%"), (vm.StorageLabel, vm.StorageTotalText));
        Assert.NotEqual("0 B used", vm.StorageUsedText);

        // Deleting the local copy of an uploaded backup leaves the server copy. The list is polled
        // up to 100 times at 50 ms intervals (about five seconds) until it again holds one entry,
        // which must be cloud-only.
        vm.DeleteBackupCommand.Execute(backup);
        for (var i = 0; i < 100 && vm.Backups.Count == 0; i++) await Task.Delay(50);
        var cloudOnly = Assert.Single(vm.Backups);
        Assert.True(cloudOnly.IsCloudOnly);

        var config = Path.Combine(game, "BepInEx", "config", "core.cfg");
        File.WriteAllText(config, "changed");
        await vm.RestoreCloudBackupCommand.ExecuteAsync(cloudOnly);
        TestEnvironment.Pump();
        Assert.Equal("Cloud restore complete — restart the game.", vm.BackupStatusText);
        Assert.Equal("[General]\nSpeed = 1\n", File.ReadAllText(config));
        // A cloud restore must not leave snapshot.json behind in the game folder.
        Assert.False(File.Exists(Path.Combine(game, "snapshot.json")));

        await vm.DeleteCloudBackupCommand.ExecuteAsync(cloudOnly);
        Assert.Equal("Cloud backup deleted.", vm.BackupStatusText);
        Assert.Empty(Directory.GetFiles(Path.Combine(server.DataDir, "backups", "Player")));
    }

    [AvaloniaFact]
    public async Task An_upload_that_fails_is_reported_and_the_local_backup_stays()
    {
        await using var server = await StandIn.StartAsync();
        var (vm, _) = Start(server.Url);
        vm.UserSession = new UserSession { Token = "not-issued", Username = "Player" };
        await vm.CreateBackupCommand.ExecuteAsync(null);
        TestEnvironment.Pump();
        Assert.StartsWith("Backup created (cloud upload failed: Sign-in required)", vm.BackupStatusText);
        Assert.Single(vm.Backups);

        // With the server stopped, the next upload fails at the connection, so only the message
        // prefix is checked. The status must end with the label of a listed backup, which shows
        // the local copy was still made.
        await server.DisposeAsync();
        await vm.CreateBackupCommand.ExecuteAsync(null);
        TestEnvironment.Pump();
        Assert.StartsWith("Backup created (cloud upload failed: ", vm.BackupStatusText);
        Assert.Contains(vm.Backups, b => vm.BackupStatusText.EndsWith("): " + b.Label));
    }

    [Fact]
    public async Task A_cloud_backup_id_that_would_leave_the_backups_folder_is_refused()
    {
        // An id with "../" segments must make the cloud restore throw InvalidDataException instead
        // of resolving a path outside the backups folder.
        var snapshot = new BackupSnapshot { Id = "../../../outside", Label = "x" };
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            new BackupService().DownloadAndRestoreCloudBackupAsync(snapshot, "http://127.0.0.1:1/index.php", "t", TestEnvironment.NewGameFolder()));
    }
}
