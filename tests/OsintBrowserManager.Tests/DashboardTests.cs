/*
 * Drives MainWindow in headless Avalonia against a new environment for each test. The tests cover
 * the title bar and tabs, the error box when the script is missing, the profile grid after a
 * refresh, the checks list for a selected row, and the hardened-state verification. Gui opens the
 * window and waits, Env prepares the data root and profiles, and row lookups go through the
 * ProfilesGrid items.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using OsintBrowserManager.App;
using OsintBrowserManager.App.ViewModels;

namespace OsintBrowserManager.Tests;

public class DashboardTests
{
    [AvaloniaFact]
    public async Task Start_OpensOwnTitleBarAndThreeTabs()
    {
        Env.Fresh();
        var window = await Gui.OpenAsync();

        Assert.True(window.Get<Grid>("TitleBarRow").IsVisible);
        // The tab control is a direct child of the window's root Grid.
        var tabs = ((Grid)window.Content!).Children.OfType<TabControl>().Single();
        Assert.Equal(new[] { "Dashboard", "Recon", "Settings" }, tabs.Items.Cast<TabItem>().Select(t => (string)t.Header!));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Start_WithoutTheScript_SaysFilesNotFound()
    {
        // The service looks beside the exe and above it; a base directory in an empty folder has neither.
        var empty = Directory.CreateDirectory(Path.Combine(Env.SystemTemp, Guid.NewGuid().ToString("N"))).FullName;
        // Points AppContext.BaseDirectory at an empty folder, so the service's search upward from
        // it finds no script.
        AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", empty + Path.DirectorySeparatorChar);
        MainWindow window;
        try { window = new MainWindow(); }
        finally { AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", null); }
        window.Show();

        // Answering the box exits the process, so it is left open.
        var box = await window.BoxAsync();
        // The window is expected to catch the service's FileNotFoundException and report it in a
        // box, with the script name in the text.
        Assert.Equal("Cannot start -- files not found", box.Title);
        Assert.Contains("OSINT-Browser.ps1", box.Get<TextBlock>("MessageText").Text);
        Gui.Untrack(box);
    }

    [AvaloniaFact]
    public async Task Refresh_ListsBaseAndRegistryPersonas_WithReadinessAndVpn()
    {
        var dataRoot = Env.Fresh(basePolicy: "strict", personaPolicy: "warn", vpn: "no-such-vpn");
        Env.AddProfile(dataRoot, "PERSONA-04");
        var window = await Gui.OpenAsync();

        var rows = window.Get<DataGrid>("ProfilesGrid").ItemsSource!.Cast<ProfileRowViewModel>().ToList();
        Assert.Equal(new[] { "OSINT-BASE", "PERSONA-04" }, rows.Select(r => r.Name));
        Assert.Equal(new[] { "base", "persona" }, rows.Select(r => r.Type));
        Assert.Equal(new[] { "strict", "warn" }, rows.Select(r => r.Policy));
        // The base folder does not exist, which is its first FAIL; the persona only warns about the VPN.
        Assert.StartsWith("Blocked: Profile folder", rows[0].LaunchReadiness);
        Assert.Equal("Ready", rows[1].LaunchReadiness);
        Assert.Equal("no-such-vpn not connected", rows[1].VpnAssessment);
        // The status line joins the Firefox path and the VPN assessment with "   |   ".
        Assert.Equal($"Firefox: {Path.Combine(Env.Stubs, "firefox")}   |   VPN: no-such-vpn not connected",
            window.Get<TextBlock>("OverallStatusText").Text);

        // After this change the next refresh is expected to report Firefox as missing, and to
        // block even the persona that was Ready.
        Env.UsePath(null);
        window.Get<Button>("RefreshButton").Press();
        await Gui.Until(() => window.Get<TextBlock>("OverallStatusText").Text!.StartsWith("Firefox not found"));
        Assert.StartsWith("Blocked: Firefox not found", window.Row("PERSONA-04").LaunchReadiness);
        window.Close();
    }

    [AvaloniaFact]
    public async Task SelectingARow_ListsItsPreflightChecksWithGlyphAndColour()
    {
        var dataRoot = Env.Fresh(vpn: "no-such-vpn");
        Env.AddProfile(dataRoot, "PERSONA-04");
        var window = await Gui.OpenAsync();

        var grid = window.Get<DataGrid>("ProfilesGrid");
        // Selecting a row fills ChecksList from that row's checks.
        grid.SelectedItem = window.Row("PERSONA-04");

        var checks = window.Get<ListBox>("ChecksList").ItemsSource!.Cast<CheckRowViewModel>().ToList();
        // PASS shows "✓" and WARN shows "!". The third check is the VPN under the "warn" policy,
        // drawn in amber.
        Assert.Equal(new[] { "✓", "✓", "!" }, checks.Select(c => c.StatusGlyph));
        Assert.Equal("#D29922", checks[2].StatusColorHex);
        Assert.Equal("VPN: no-such-vpn not connected (policy: warn)", checks[2].Line);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Verify_ShowsHardenedStateAndTheAudit()
    {
        var dataRoot = Env.Fresh();
        // A started profile passes "First run". PERSONA-04 was never started, which is why it ends
        // as "Hardened (with notes)".
        Env.AddProfile(dataRoot, "OSINT-BASE", started: true);
        Env.AddProfile(dataRoot, "PERSONA-04");
        var tampered = Env.AddProfile(dataRoot, "PERSONA-05", started: true);
        // Turning geo.enabled on makes one FAIL, so PERSONA-05 becomes "NOT HARDENED (1
        // issue(s))".
        File.WriteAllText(Path.Combine(tampered, "user.js"),
            File.ReadAllText(Path.Combine(tampered, "user.js")).Replace("\"geo.enabled\", false", "\"geo.enabled\", true"));
        var window = await Gui.OpenAsync();

        // All three verifications are pressed before the test waits, then it waits until every row
        // has left "Not checked yet".
        foreach (var name in new[] { "OSINT-BASE", "PERSONA-04", "PERSONA-05" })
            (await window.RowButtonAsync(name, "Verify hardened state")).Press();
        await Gui.Until(() => window.Row("PERSONA-05").HardenedState != "Not checked yet" && window.Row("PERSONA-04").HardenedState != "Not checked yet"
            && window.Row("OSINT-BASE").HardenedState != "Not checked yet");

        Assert.Equal("Hardened", window.Row("OSINT-BASE").HardenedState);
        Assert.Equal("Hardened (with notes)", window.Row("PERSONA-04").HardenedState);
        Assert.Equal("NOT HARDENED (1 issue(s))", window.Row("PERSONA-05").HardenedState);

        // After verification, the selected row's checks list includes the audit's pref lines.
        window.Get<DataGrid>("ProfilesGrid").SelectedItem = window.Row("PERSONA-05");
        var lines = window.Get<ListBox>("ChecksList").ItemsSource!.Cast<CheckRowViewModel>().Select(c => c.Line).ToList();
        Assert.Contains("pref geo.enabled: is true, expected false", lines);
        window.Close();
    }
}
