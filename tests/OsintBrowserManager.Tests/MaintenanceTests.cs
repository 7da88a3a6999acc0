/*
 * Drives the main window's Backup and Repair buttons against a freshly made data root, then checks
 * both the message the window shows and the files on disk. The backup test puts cookie, login and
 * session files into a started profile. It expects exactly four files in the backup: settings, the
 * registry, and the profile's prefs.js and user.js. The repair test first declines the
 * confirmation and checks that nothing changed. It then accepts and checks that the firefox
 * process exited, that the old user.js was backed up, and that a later Verify reports the profile
 * as Hardened.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;

namespace OsintBrowserManager.Tests;

public class MaintenanceTests
{
    [AvaloniaFact]
    public async Task Backup_CopiesSettingsRegistryAndPrefs_NeverCookiesOrLogins()
    {
        var dataRoot = Env.Fresh();
        var dir = Env.AddProfile(dataRoot, "PERSONA-04", started: true);
        // The contents don't matter; the test only checks whether these file names reach the
        // backup.
        foreach (var secret in new[] { "cookies.sqlite", "logins.json", "sessionstore.jsonlz4" }) File.WriteAllText(Path.Combine(dir, secret), "x");
        var window = await Gui.OpenAsync();

        window.Get<Button>("BackupButton").Press();
        var result = window.Get<TextBlock>("MaintenanceResultText");
        await Gui.Until(() => result.Text!.StartsWith("Backup created: "));
        // The text reads 'Backup created: <path> (<n> file(s))', so the path is the slice between
        // that prefix and the last ' '. LastIndexOf keeps a path that itself contains ' (' intact.
        var destination = result.Text!["Backup created: ".Length..result.Text.LastIndexOf(" (")];
        Assert.StartsWith(Path.Combine(Env.Root, "Backups"), destination);
        Assert.EndsWith("(4 file(s))", result.Text);
        // Relative paths are sorted so the comparison below doesn't depend on the order the files
        // are listed in.
        var files = Directory.GetFiles(destination, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(destination, f)).Order();
        Assert.Equal(new[] { "Config/settings.json", "profiles/PERSONA-04/prefs.js", "profiles/PERSONA-04/user.js", "registry.json" }, files);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Repair_ListsFailingProfiles_NoChangesNothing_YesBacksUpClosesFirefoxAndRewrites()
    {
        // A firefox process left over from an earlier test would disturb the 'currently running'
        // message and the HasExited checks.
        Env.KillBrowsers();
        var dataRoot = Env.Fresh();
        Env.AddProfile(dataRoot, "OSINT-BASE", started: true);
        var dir = Env.AddProfile(dataRoot, "PERSONA-04", started: true);
        var userJs = Path.Combine(dir, "user.js");
        // Replacing user.js with a single pref makes PERSONA-04 fail the hardened check, while
        // OSINT-BASE keeps the bundled copy. That is why only PERSONA-04 is listed for repair.
        File.WriteAllText(userJs, "user_pref(\"geo.enabled\", true);\n");
        using var browser = Process.Start(Path.Combine(Env.Stubs, "firefox"), new[] { "-profile", dir });
        var window = await Gui.OpenAsync();
        var repair = window.Get<Button>("RepairButton");

        repair.Press();
        var message = await window.AnswerAsync("Repair", "NoButton");
        Assert.StartsWith("This will regenerate the canonical configuration for: PERSONA-04\n", message);
        Assert.EndsWith("Firefox is currently running and will be closed.", message);
        // Waiting for the button to re-enable ensures the declined run has fully finished before
        // the test checks that nothing changed.
        await Gui.Until(() => repair.IsEnabled);
        Assert.False(browser.HasExited);
        Assert.Equal("user_pref(\"geo.enabled\", true);\n", File.ReadAllText(userJs));

        repair.Press();
        await window.AnswerAsync("Repair", "YesButton");
        var result = window.Get<TextBlock>("MaintenanceResultText");
        await Gui.Until(() => result.Text!.StartsWith("Repair complete."));
        Assert.EndsWith(". 1/1 profile(s) repaired.", result.Text);
        Assert.True(browser.HasExited);
        // The backup holds the profile's user.js as it was before the rewrite.
        var backup = result.Text!["Repair complete. Backup: ".Length..result.Text.IndexOf(". 1/1")];
        Assert.Equal("user_pref(\"geo.enabled\", true);\n", File.ReadAllText(Path.Combine(backup, "profiles", "PERSONA-04", "user.js")));

        // Row buttons are looked up only after the refresh that follows the repair has finished.
        await Gui.Until(() => window.Get<Button>("RefreshButton").IsEnabled);
        (await window.RowButtonAsync("PERSONA-04", "Verify hardened state")).Press();
        await Gui.Until(() => window.Row("PERSONA-04").HardenedState == "Hardened");
        window.Close();
    }
}
