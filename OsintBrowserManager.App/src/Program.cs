using Avalonia;

namespace OsintBrowserManager.App;

internal static class Program
{
    // Avalonia must not touch any UI type before AppMain runs, so Main only builds and starts the app.
    [STAThread]
    public static void Main(string[] args) => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont().LogToTrace();
}
