/*
 * Runs the CLI's launch-policy, audit and settings rules through the same OsintCliService that the
 * GUI uses. Each test first builds a new data root with Env, then adds profiles or rewrites
 * settings, and asserts on the decoded JSON. A test can change settings partway through, and the
 * next CLI call then sees the new state.
 */
using OsintBrowserManager.App.Models;
using OsintBrowserManager.App.Services;

namespace OsintBrowserManager.Tests;

/// <summary>The CLI's rules beneath the Dashboard and Settings, through the service the GUI uses.</summary>
public class CliRulesTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own service, found from the
    /// test's base directory.
    /// </summary>
    private readonly OsintCliService _cli = new();

    [Fact]
    public async Task Preflight_PolicyAgainstVpnState()
    {
        // The base profile is strict and the persona only warns, so an absent VPN blocks the first
        // and not the second.
        var dataRoot = Env.Fresh(basePolicy: "strict", personaPolicy: "warn", vpn: "no-such-vpn");
        Env.AddProfile(dataRoot, "OSINT-BASE");
        Env.AddProfile(dataRoot, "PERSONA-04");

        var (_, vpn, profiles, _) = await _cli.GetStatusAsync();
        Assert.False(vpn.Connected);
        // Index 0 is OSINT-BASE and index 1 is PERSONA-04; the asserts rely on the list coming
        // back in that order.
        Assert.False(profiles[0].CanLaunch);
        Assert.Equal("no-such-vpn not connected (policy: strict)", profiles[0].BlockReason);
        Assert.True(profiles[1].CanLaunch);
        Assert.Equal("WARN", profiles[1].Checks.Single(c => c.Check == "VPN").Status);

        // Once the base policy is "disabled" it gets no VPN check at all. The test expects the
        // provider "LO" to be reported as connected.
        Env.WriteSettings(dataRoot, basePolicy: "disabled", personaPolicy: "strict", vpn: "LO");
        (_, vpn, profiles, _) = await _cli.GetStatusAsync();
        Assert.True(vpn.Connected);
        Assert.DoesNotContain(profiles[0].Checks, c => c.Check == "VPN");
        Assert.Equal("PASS", profiles[1].Checks.Single(c => c.Check == "VPN").Status);
        Assert.True(profiles[1].CanLaunch);
    }

    [Fact]
    public async Task Audit_FailsOnMissingOrChangedPrefsAndMissingFolder_WarnsWhenNeverStarted()
    {
        var dataRoot = Env.Fresh();
        var dir = Env.AddProfile(dataRoot, "PERSONA-04");
        // Drops the geo.enabled line and sets rememberSignons to true, which gives exactly two
        // FAILs: one missing pref and one changed pref.
        File.WriteAllLines(Path.Combine(dir, "user.js"), File.ReadAllLines(Path.Combine(dir, "user.js"))
            .Where(l => !l.Contains("geo.enabled")).Select(l => l.Replace("\"signon.rememberSignons\", false", "\"signon.rememberSignons\", true")));

        var (_, audit, record, _) = await _cli.GetProfileStatusAsync("PERSONA-04");
        var failed = audit.Checks.Where(c => c.Status == "FAIL").Select(c => $"{c.Check}: {c.Detail}").ToList();
        Assert.Equal(new[] { "pref geo.enabled: missing (expected false)", "pref signon.rememberSignons: is true, expected false" }, failed);
        // The persona was never started, so its "First run" check only warns.
        Assert.Equal("WARN", audit.Checks.Single(c => c.Check == "First run").Status);
        Assert.Equal("Research", record!.Purpose);

        var (_, baseAudit, baseRecord, _) = await _cli.GetProfileStatusAsync("OSINT-BASE");
        // OSINT-BASE was never added, so its single check fails and it has no registry record.
        Assert.Equal("FAIL", Assert.Single(baseAudit.Checks).Status);
        Assert.Null(baseRecord);
        // An unknown profile makes the CLI fail without CONFIRMATION_REQUIRED, which RunAsync
        // turns into InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _cli.GetProfileStatusAsync("NOBODY"));
    }

    [Fact]
    public async Task Settings_RoundTripAndRefuseABadPolicy()
    {
        var dataRoot = Env.Fresh();
        var settings = await _cli.GetSettingsAsync();
        settings.VpnProvider = "Mullvad";
        settings.PersonaLaunchPolicy = "disabled";
        settings.CreateDesktopShortcuts = true;
        await _cli.SaveSettingsAsync(settings);

        var again = await _cli.GetSettingsAsync();
        // DataRoot matches the root that Env.Fresh returned, and the base policy that was never
        // touched is still "strict".
        Assert.Equal((dataRoot, "Mullvad", "strict", "disabled", true, "osint-"),
            (again.DataRoot, again.VpnProvider, again.OsintBaseLaunchPolicy, again.PersonaLaunchPolicy, again.CreateDesktopShortcuts, again.ManagedProfilePrefix));

        again.OsintBaseLaunchPolicy = "lenient";
        // The CLI's own error text comes through as the exception message.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => _cli.SaveSettingsAsync(again));
        Assert.Contains("osintBaseLaunchPolicy must be one of", error.Message);
        // The refused save left the stored policy unchanged.
        Assert.Equal("strict", (await _cli.GetSettingsAsync()).OsintBaseLaunchPolicy);
    }
}
