/*
 * Runs the sample mod site in-process for one test and stops it on dispose. StartAsync copies the
 * sample data into a new temp folder, so a test may edit it, as the update test does with
 * mods.json, without touching the repository copy or other tests. It then starts the server on
 * port 0, and the constructor reads back the address that was actually bound.
 */
using Microsoft.AspNetCore.Builder;
using ModServer;

namespace ModManager.Tests;

/// <summary>
/// The mod site's stand-in on a free loopback port, serving a copy of its sample data.
/// </summary>
public sealed class StandIn : IAsyncDisposable
{
    private readonly WebApplication _app;
    public string DataDir { get; }
    public string Url { get; }

    private StandIn(WebApplication app, string dataDir)
    {
        _app = app;
        DataDir = dataDir;
        // After start, Urls holds the bound address with the real port in place of 0; the site is
        // reached through index.php.
        Url = app.Urls.First() + "/index.php";
    }

    public static async Task<StandIn> StartAsync()
    {
        var data = Directory.CreateTempSubdirectory("stand-in-").FullName;
        // The sample data is found by walking up from the test binaries to the folder that holds
        // stubs.
        var sample = Path.Combine(FindRepoRoot(), "stubs", "ModServer", "data");
        foreach (var file in Directory.GetFiles(sample, "*", SearchOption.AllDirectories))
        {
            var dest = Path.Combine(data, Path.GetRelativePath(sample, file));
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.Copy(file, dest);
        }
        // Port 0 lets the OS pick a free port; logging is limited to warnings to keep test output
        // short.
        var app = StubServer.Create(["--urls", "http://127.0.0.1:0", "--data", data, "--Logging:LogLevel:Default", "Warning"]);
        await app.StartAsync();
        return new StandIn(app, data);
    }

    /// <summary>
    /// Disposing stops the app, so later requests to Url fail, which the offline tests rely on.
    /// </summary>
    public async ValueTask DisposeAsync() => await _app.DisposeAsync();

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent!;
        return dir.FullName;
    }
}
