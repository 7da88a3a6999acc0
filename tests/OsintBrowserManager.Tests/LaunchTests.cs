/*
 * Tests launching from the dashboard and the network watcher against real processes on Linux. Each
 * test sets up the environment with Env, acts through MainWindow or NetworkStateWatcher, and then
 * waits with Gui.Until. Later VPN settings are written while a browser process runs, so the
 * watcher sees each change on its next poll. Browsers are killed before and after, so Env.Browsers
 * counts only the processes this test started.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using OsintBrowserManager.App.Models;
using OsintBrowserManager.App.Services;

namespace OsintBrowserManager.Tests;

public class LaunchTests
{
    [AvaloniaFact]
    public async Task Launch_AfterYes_RefusesABlockedProfile_AndStartsAReadyOne()
    {
        Env.KillBrowsers();
        var dataRoot = Env.Fresh(basePolicy: "strict", personaPolicy: "warn");
        Env.AddProfile(dataRoot, "OSINT-BASE");
        var persona = Env.AddProfile(dataRoot, "PERSONA-04");
        var window = await Gui.OpenAsync();

        // The VPN drops after the refresh: the CLI's own preflight blocks the strict base profile.
        Env.WriteSettings(dataRoot, "strict", "warn", vpn: "no-such-vpn");
        (await window.RowButtonAsync("OSINT-BASE", "Launch")).Press();
        // Launch asks for confirmation first, and only a Yes runs the CLI.
        await window.AnswerAsync("Launch", "YesButton");
        // The refusal comes from the CLI's preflight, which runs at launch time with the new
        // settings rather than the state the grid showed.
        Assert.Equal("no-such-vpn not connected (policy: strict)", await window.AnswerAsync("Launch"));
        Assert.Empty(Env.Browsers());

        var launch = await window.RowButtonAsync("PERSONA-04", "Launch");
        launch.Press();
        await window.AnswerAsync("Launch", "YesButton");
        // The test treats a prefs.js in the profile folder as the sign that the browser ran with
        // that profile.
        await Gui.Until(() => File.Exists(Path.Combine(persona, "prefs.js")));
        var browser = Assert.Single(Env.Browsers());
        // /proc cmdline separates arguments with NUL, so swapping NUL for spaces lets a plain
        // substring check find "-profile <dir> -no-remote".
        Assert.Contains($"-profile {persona} -no-remote", File.ReadAllText($"/proc/{browser.Id}/cmdline").Replace('\0', ' '));
        // The button is enabled again once the launch has finished.
        await Gui.Until(() => launch.IsEnabled);
        Assert.True(window.Row("PERSONA-04").CanLaunch);
        window.Close();
        Env.KillBrowsers();
    }

    [AvaloniaFact]
    public async Task NetworkBanner_RedOnLoss_HiddenOnRestore_AmberOnOtherChange_Dismissed()
    {
        Env.KillBrowsers();
        // A "warn" persona can launch without a VPN, so the later loss shows a banner instead of
        // blocking anything.
        var dataRoot = Env.Fresh(personaPolicy: "warn");
        Env.AddProfile(dataRoot, "PERSONA-04");
        var window = await Gui.OpenAsync();
        var launch = await window.RowButtonAsync("PERSONA-04", "Launch");
        launch.Press();
        await window.AnswerAsync("Launch", "YesButton");
        // The button is enabled again once the watcher has started.
        await Gui.Until(() => !launch.IsEnabled);
        await Gui.Until(() => launch.IsEnabled);
        var banner = window.Get<Border>("NetworkStateBanner");

        // Losing the VPN takes the watcher's severe branch, which gives a red banner whose text
        // names the earlier assessment.
        Env.WriteSettings(dataRoot, vpn: "no-such-vpn");
        await Gui.Until(() => banner.IsVisible, 20);
        Assert.StartsWith("VPN protection lost: no-such-vpn not connected (was: lo connected (lo))", window.Get<TextBlock>("NetworkStateBannerText").Text);
        Assert.Equal(Avalonia.Media.Color.Parse("#F85149"), ((Avalonia.Media.ISolidColorBrush)banner.Background!).Color);
        // Restoring the VPN after a loss calls the restored callback, which hides the banner.
        Env.WriteSettings(dataRoot, vpn: "lo");
        await Gui.Until(() => !banner.IsVisible, 20);

        // With "l" the test expects the state to stay connected on lo while the assessment text
        // changes, so the amber, non-severe branch fires.
        Env.WriteSettings(dataRoot, vpn: "l");
        await Gui.Until(() => banner.IsVisible, 20);
        Assert.Equal("VPN state changed: l connected (lo) (was: lo connected (lo)).", window.Get<TextBlock>("NetworkStateBannerText").Text);
        Assert.Equal(Avalonia.Media.Color.Parse("#D29922"), ((Avalonia.Media.ISolidColorBrush)banner.Background!).Color);
        // The banner's only button dismisses it.
        banner.GetVisualDescendants().OfType<Button>().Single().Press();
        Assert.False(banner.IsVisible);
        window.Close();
        Env.KillBrowsers();
    }

    [AvaloniaFact]
    public async Task Watcher_ReportsLossOtherChangeRestoreAndBrowserClose()
    {
        var dataRoot = Env.Fresh(vpn: "lo");
        // The watcher only checks whether this process id is alive and not exited; killing it
        // later makes the watcher report that the browser closed.
        var browser = System.Diagnostics.Process.Start("sleep", "60");
        var cli = new OsintCliService();
        var (_, start, _, _) = await cli.GetStatusAsync();
        var events = new List<string>();
        // A 200 ms interval keeps the test short. The severe flag decides whether a change is
        // logged as "severe" or "changed".
        var watcher = new NetworkStateWatcher(cli, start, browser.Id,
            (detail, severe) => events.Add(severe ? "severe" : "changed"), () => events.Add("restored"), () => events.Add("closed"),
            TimeSpan.FromMilliseconds(200));
        watcher.Start();

        // Each step waits for its own event before the next one, because "restored" only follows a
        // recorded loss, and every change is judged against the previous state.
        foreach (var (vpn, expected) in new[] { ("no-such-vpn", "severe"), ("lo", "restored"), ("l", "changed") })
        {
            Env.WriteSettings(dataRoot, vpn: vpn);
            await Gui.Until(() => events.LastOrDefault() == expected, 20);
        }
        browser.Kill();
        await Gui.Until(() => events.LastOrDefault() == "closed", 20);
        // The watcher stopped when the process ended, so this later loss must not be recorded
        // during the 1.5 s that follow.
        Env.WriteSettings(dataRoot, vpn: "no-such-vpn");
        await Task.Delay(1500);
        Assert.Equal(new[] { "severe", "restored", "changed", "closed" }, events);
    }

    [AvaloniaFact]
    public async Task InstallFirefox_RunsWingetAndFindsTheNewBrowser()
    {
        // The test starts without Firefox, and puts only the winget stub, as a symlink, in a new
        // bin folder on the path.
        Env.Fresh(firefox: false);
        var bin = Directory.CreateDirectory(Path.Combine(Env.Root, "data", "bin-" + Guid.NewGuid().ToString("N")[..6])).FullName;
        File.CreateSymbolicLink(Path.Combine(bin, "winget"), Path.Combine(Env.Stubs, "winget"));
        Env.UsePath(bin);
        var window = await Gui.OpenAsync();
        Assert.Equal("Firefox was not found on this machine.", window.Get<TextBlock>("FirefoxStatusText").Text);

        window.Get<Button>("InstallFirefoxButton").Press();
        await window.AnswerAsync("Install Firefox", "YesButton");
        var firefox = Path.Combine(bin, "firefox");
        // The test expects the installed Firefox in that bin folder, and the next status refresh
        // to show its path.
        await Gui.Until(() => window.Get<TextBlock>("InstallFirefoxResultText").Text == $"Firefox installed: {firefox}");
        await Gui.Until(() => window.Get<TextBlock>("OverallStatusText").Text!.StartsWith($"Firefox: {firefox}"));
        window.Close();
    }
}
