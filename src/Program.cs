using Avalonia;

namespace ModManager;

internal static class Program
{
    /// <summary>
    /// Arguments reach App through the desktop lifetime: "--install &lt;id&gt;" installs that mod
    /// after the first refresh.
    /// </summary>
    [STAThread]
    public static void Main(string[] args) =>
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
