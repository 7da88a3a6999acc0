using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using OsintBrowserManager.App;
using OsintBrowserManager.App.Controls;
using OsintBrowserManager.App.ViewModels;
using OsintBrowserManager.Tests;

[assembly: AvaloniaTestApplication(typeof(TestAppBuilder))]
// One settings file and one PATH are shared by every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OsintBrowserManager.Tests;

public class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp()
    {
        Gui.TrackWindows();
        return AppBuilder.Configure<App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }
}

/// <summary>The copied CLI in the test output, its settings, a fresh data root and the PATH.</summary>
internal static class Env
{
    public static readonly string Root = AppContext.BaseDirectory;
    /// <summary>The CLI treats a data root inside the temp folder as ephemeral, so tests get a temp folder apart from their data roots.</summary>
    public static readonly string SystemTemp = Path.GetTempPath();
    public static readonly string Temp = UseOwnTemp();
    public static readonly string Stubs = FindStubs();
    private static readonly string BasePath = string.Join(Path.PathSeparator,
        Environment.GetEnvironmentVariable("PATH")!.Split(Path.PathSeparator).Where(d => !d.TrimEnd('/').EndsWith("stubs")));

    private static string UseOwnTemp()
    {
        var temp = Directory.CreateDirectory(Path.Combine(Root, "tmp")).FullName + Path.DirectorySeparatorChar;
        Environment.SetEnvironmentVariable("TMPDIR", temp);
        return temp;
    }

    private static string FindStubs()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "stubs", "firefox"))) return Path.Combine(dir.FullName, "stubs");
        throw new InvalidOperationException("stubs/ not found");
    }

    /// <summary>A new data root outside the temp folder, with the firefox stand-in on the PATH.</summary>
    public static string Fresh(string basePolicy = "strict", string personaPolicy = "warn", string vpn = "lo", bool firefox = true)
    {
        UsePath(firefox ? Stubs : null);
        var dataRoot = Path.Combine(Root, "data", Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dataRoot);
        WriteSettings(dataRoot, basePolicy, personaPolicy, vpn);
        return dataRoot;
    }

    public static void UsePath(string? extra) =>
        Environment.SetEnvironmentVariable("PATH", extra is null ? BasePath : extra + Path.PathSeparator + BasePath);

    public static void WriteSettings(string dataRoot, string basePolicy = "strict", string personaPolicy = "warn",
        string vpn = "lo", bool shortcuts = false) =>
        File.WriteAllText(Path.Combine(Root, "Config", "settings.json"), JsonSerializer.Serialize(new
        {
            dataRoot, vpnProvider = vpn, osintBaseLaunchPolicy = basePolicy, personaLaunchPolicy = personaPolicy,
            createDesktopShortcuts = shortcuts, managedProfilePrefix = "osint-", theme = "dark",
        }));

    /// <summary>Browsers that tests started (the firefox stand-in runs under the name firefox).</summary>
    public static System.Diagnostics.Process[] Browsers() => System.Diagnostics.Process.GetProcessesByName("firefox");

    public static void KillBrowsers()
    {
        foreach (var browser in Browsers()) { browser.Kill(); browser.WaitForExit(); }
    }

    /// <summary>A profile folder as -CreateProfile leaves it, hardened, and a registry record for a persona.</summary>
    public static string AddProfile(string dataRoot, string name, bool started = false)
    {
        var dir = Directory.CreateDirectory(Path.Combine(dataRoot, name)).FullName;
        File.Copy(Path.Combine(Root, "Config", "user.js"), Path.Combine(dir, "user.js"), true);
        if (started) File.WriteAllText(Path.Combine(dir, "prefs.js"), "// prefs\n");
        if (name != "OSINT-BASE")
        {
            var registry = Path.Combine(dataRoot, "registry.json");
            var records = File.Exists(registry) ? JsonSerializer.Deserialize<List<Dictionary<string, string>>>(File.ReadAllText(registry))! : new();
            records.Add(new() { ["name"] = name, ["purpose"] = "Research", ["coverStory"] = "", ["status"] = "INACTIVE",
                ["services"] = "", ["email"] = "", ["socialAccounts"] = "", ["notes"] = "" });
            File.WriteAllText(registry, JsonSerializer.Serialize(records));
        }
        return dir;
    }
}

/// <summary>Drives MainWindow the way a user does: by control name and Click.</summary>
internal static class Gui
{
    /// <summary>
    /// The app's boxes and dialogs set Owner before Show(), which clears it again, so they are found
    /// among all open windows.
    /// </summary>
    private static readonly List<Window> OpenWindows = new();

    public static void TrackWindows()
    {
        Window.WindowOpenedEvent.AddClassHandler<Window>((w, _) => OpenWindows.Add(w));
        Window.WindowClosedEvent.AddClassHandler<Window>((w, _) => OpenWindows.Remove(w));
    }

    /// <summary>Drops a window that is left open on purpose from the search.</summary>
    public static void Untrack(Window window) => OpenWindows.Remove(window);

    public static async Task<T> OwnedAsync<T>(this Window owner) where T : Window
    {
        T? found = null;
        await Until(() => (found = OpenWindows.OfType<T>().LastOrDefault()) is not null);
        return found!;
    }

    public static async Task<MainWindow> OpenAsync()
    {
        var window = new MainWindow();
        window.Show();
        var status = window.FindControl<TextBlock>("OverallStatusText")!;
        await Until(() => window.FindControl<Button>("RefreshButton")!.IsEnabled && status.Text is { Length: > 0 } and not "Loading...");
        await Until(() => !string.IsNullOrEmpty(window.FindControl<TextBlock>("FirefoxStatusText")!.Text));
        return window;
    }

    public static T Get<T>(this Window window, string name) where T : Control =>
        window.FindControl<T>(name) ?? throw new InvalidOperationException(name + " not found");

    public static void Press(this Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    public static async Task Until(Func<bool> condition, int seconds = 60)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("condition not met in time");
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(25);
        }
    }

    public static Task<AppMessageBox> BoxAsync(this Window owner) => owner.OwnedAsync<AppMessageBox>();

    /// <summary>Waits for the next message box, checks its title, answers it with OK, Yes or No, and returns its text.</summary>
    public static async Task<string> AnswerAsync(this Window owner, string title, string button = "OkButton")
    {
        var box = await owner.BoxAsync();
        Assert.Equal(title, box.Title);
        var text = box.Get<TextBlock>("MessageText").Text ?? "";
        box.Get<Button>(button).Press();
        await Until(() => !OpenWindows.Contains(box));
        return text;
    }

    public static ProfileRowViewModel Row(this MainWindow window, string name) =>
        window.Get<DataGrid>("ProfilesGrid").ItemsSource!.Cast<ProfileRowViewModel>().Single(r => r.Name == name);

    /// <summary>The Verify, Launch or Edit button of a row, as the grid built it.</summary>
    public static async Task<Button> RowButtonAsync(this MainWindow window, string profile, string content)
    {
        Button? button = null;
        await Until(() =>
        {
            window.UpdateLayout();
            button = window.Get<DataGrid>("ProfilesGrid").GetVisualDescendants().OfType<Button>()
                .FirstOrDefault(b => b.Tag is ProfileRowViewModel row && row.Name == profile && (string?)b.Content == content);
            return button is not null;
        });
        return button!;
    }
}
