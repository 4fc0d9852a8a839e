using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ModManager.Models;

namespace ModManager.Services;

/// <summary>
/// Signs in through the mod site's Discord sign-in in the user's browser. The site sends the
/// browser back to a callback address on this machine, carrying the new token and user name.
/// </summary>
public class DiscordAuthService
{
    private static readonly TimeSpan LoginTimeout = TimeSpan.FromMinutes(3);

    private readonly SettingsService _settingsService;

    public DiscordAuthService(SettingsService settingsService)
    {
        _settingsService = settingsService;
    }

    /// <summary>
    /// Returns null when the wait runs out or the callback carries no token.
    /// </summary>
    public async Task<UserSession?> LoginAsync(string serverUrl)
    {
        var callback = $"http://127.0.0.1:{FreePort()}/callback/";
        using var listener = new HttpListener();
        listener.Prefixes.Add(callback);
        listener.Start();

        Process.Start(new ProcessStartInfo
        {
            FileName = serverUrl.TrimEnd('/') + "?action=discord_login&redirect_uri=" + Uri.EscapeDataString(callback),
            UseShellExecute = true
        });

        var contextTask = listener.GetContextAsync();
        if (await Task.WhenAny(contextTask, Task.Delay(LoginTimeout)) != contextTask)
            return null;

        var context = await contextTask;
        var token = context.Request.QueryString["token"];
        var username = context.Request.QueryString["username"] ?? "";
        var page = Encoding.UTF8.GetBytes(string.IsNullOrEmpty(token)
            ? "<html><body>Sign-in failed. You can close this window.</body></html>"
            : "<html><body>Signed in as " + WebUtility.HtmlEncode(username) + ". You can close this window.</body></html>");
        context.Response.ContentType = "text/html; charset=utf-8";
        await context.Response.OutputStream.WriteAsync(page);
        context.Response.Close();

        return string.IsNullOrEmpty(token) ? null : new UserSession { Username = username, Token = token };
    }

    public void Logout(AppSettings settings)
    {
        settings.UserSession = null;
        _settingsService.Save(settings);
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
