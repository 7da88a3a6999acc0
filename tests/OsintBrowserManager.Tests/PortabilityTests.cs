/*
 * Covers exporting profiles to a JSON manifest with a SHA-256 sidecar, packing a zip, importing
 * the manifest bundled at Config/profile-export.json, and the Set up this computer flow.
 * BundleAsync writes the bundled manifest from one data root, then returns a second, empty data
 * root as the import target. Unbundle deletes the manifest and its .sha256 file. It runs in
 * finally because Config is shared, and a leftover manifest would reach later tests. Import never
 * overwrites a profile that already exists, and a manifest edited after hashing is refused.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using OsintBrowserManager.App.Services;

namespace OsintBrowserManager.Tests;

public class PortabilityTests
{
    /// <summary>
    /// This file sits in the output's shared Config folder, so it exists only between BundleAsync
    /// and Unbundle.
    /// </summary>
    private static readonly string Bundled = Path.Combine(Env.Root, "Config", "profile-export.json");

    /// <summary>Exports OSINT-BASE and PERSONA-04 of a source data root as the bundled manifest, then points the settings at an empty one.</summary>
    private static async Task<string> BundleAsync()
    {
        var source = Env.Fresh();
        Env.AddProfile(source, "OSINT-BASE");
        Env.AddProfile(source, "PERSONA-04");
        // Export takes the data root from the settings file, so the second Env.Fresh that repoints
        // it must come after this call.
        await new OsintCliService().ExportProfilesAsync(Bundled);
        return Env.Fresh();
    }

    private static void Unbundle()
    {
        File.Delete(Bundled);
        File.Delete(Bundled + ".sha256");
    }

    [Fact]
    public async Task ExportAndPackage_WriteManifestHashAndZip()
    {
        var dataRoot = Env.Fresh();
        Env.AddProfile(dataRoot, "PERSONA-04");
        var cli = new OsintCliService();
        var export = await cli.ExportProfilesAsync(Path.Combine(dataRoot, "out.json"));
        // A count of two, with the persona at index 1, shows OSINT-BASE is exported first even
        // though only PERSONA-04 was added.
        Assert.Equal((2, export.OutputPath + ".sha256"), (export.ProfileCount, export.IntegrityFilePath));
        var profiles = JsonDocument.Parse(File.ReadAllText(export.OutputPath)).RootElement.GetProperty("profiles");
        Assert.Equal("persona", profiles[1].GetProperty("type").GetString());
        Assert.Equal("Research", profiles[1].GetProperty("purpose").GetString());
        // The sidecar starts with the lowercase hex SHA-256 of the manifest bytes; StartsWith
        // allows text after the hash.
        Assert.StartsWith(Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(export.OutputPath))), File.ReadAllText(export.IntegrityFilePath));

        var secrets = Path.Combine(Env.Root, "Config", "secrets.json");
        // A secrets file is created so the zip listing can show it is left out; finally deletes it
        // from the shared Config folder.
        File.WriteAllText(secrets, "{\"shodanApiKey\":\"k\"}");
        try
        {
            var package = await cli.CreatePackageAsync(Path.Combine(dataRoot, "pkg.zip"));
            Assert.Equal(new[] { "OSINT-BASE", "PERSONA-04" }, package.Profiles);
            // The test copy has no GUI project beside it, so the zip goes out without App/.
            Assert.False(package.GuiIncluded);
            Assert.Contains("OsintBrowserManager.App.csproj", Assert.Single(package.Warnings));
            using var zip = ZipFile.OpenRead(package.OutputPath);
            // Entry names are normalised to '/' so the checks hold whichever separator the zip
            // used.
            var entries = zip.Entries.Select(e => e.FullName.Replace('\\', '/')).ToList();
            Assert.Contains("OSINT-Browser.ps1", entries);
            Assert.Contains("Config/profile-export.json", entries);
            Assert.Contains("Config/user.js", entries);
            Assert.DoesNotContain("Config/secrets.json", entries);
        }
        finally { File.Delete(secrets); }
    }

    [AvaloniaFact]
    public async Task Import_TheBundledManifest_CreatesFreshProfiles_LeavesExistingOnes_RefusesAChangedManifest()
    {
        var dataRoot = await BundleAsync();
        // A started OSINT-BASE with prefs.js already exists in the target, so the import must skip
        // it and keep prefs.js.
        var existing = Env.AddProfile(dataRoot, "OSINT-BASE", started: true);
        var window = await Gui.OpenAsync();
        var result = window.Get<TextBlock>("PortabilityResultText");
        try
        {
            window.Get<Button>("ImportProfilesButton").Press();
            await window.AnswerAsync("Import Profiles", "YesButton");
            await Gui.Until(() => result.Text!.StartsWith("1 imported"));
            // The manifest holds OSINT-BASE and PERSONA-04, and the first already exists, which
            // gives 1 imported, 1 already present and 0 failed.
            Assert.Equal("1 imported, 1 already present, 0 failed.\n  [OK] PERSONA-04: imported\n  --   OSINT-BASE: already present (nothing overwritten)", result.Text);
            Assert.True(File.Exists(Path.Combine(existing, "prefs.js")));
            await Gui.Until(() => window.Get<DataGrid>("ProfilesGrid").ItemsSource!.Cast<object>().Count() == 2);
            // The imported registry record carries the purpose from the source data root.
            Assert.Equal("Research", (await new OsintCliService().GetProfileStatusAsync("PERSONA-04")).Registry!.Purpose);

            // One appended space changes the bytes but not the JSON, so only the .sha256 check can
            // reject the file.
            File.AppendAllText(Bundled, " ");
            window.Get<Button>("ImportProfilesButton").Press();
            await window.AnswerAsync("Import Profiles", "YesButton");
            await Gui.Until(() => result.Text!.StartsWith("Import failed: "));
            Assert.Contains("does not match its SHA-256", result.Text);
        }
        finally { Unbundle(); }
        window.Close();
    }

    [AvaloniaFact]
    public async Task Setup_AsksToCloseARunningFirefox_ThenImportsAndChecks_AndASecondRunChangesNothing()
    {
        Env.KillBrowsers();
        var dataRoot = await BundleAsync();
        // Only the process name firefox matters for detection; the data root passed as -profile is
        // not a profile folder.
        using var browser = Process.Start(Path.Combine(Env.Stubs, "firefox"), new[] { "-profile", dataRoot });
        var window = await Gui.OpenAsync();
        var result = window.Get<TextBlock>("PortabilityResultText");
        try
        {
            window.Get<Button>("SetupComputerButton").Press();
            await window.AnswerAsync("Set up this computer", "YesButton");
            // The first box confirms setup. The second appears because firefox is running, and
            // answering No cancels before anything is imported.
            Assert.StartsWith("Firefox is running.", await window.AnswerAsync("Set up this computer", "NoButton"));
            await Gui.Until(() => result.Text == "Setup cancelled.");
            Assert.False(browser.HasExited);
            // No profile folders means the cancelled run imported nothing.
            Assert.Empty(Directory.GetDirectories(dataRoot));

            var expected = new[]
            {
                "Setup complete -- everything is ready.",
                $"  [OK] Firefox: found: {Path.Combine(Env.Stubs, "firefox")}",
                "  [OK] Import profiles: 2 in manifest, 0 failed",
                "  [OK] Check profiles: 2/2 ready",
            };
            // The first run answers the close-firefox box and imports both profiles. The second
            // run finds firefox gone, gets no such box, and reports both profiles as already
            // present, with every other line the same.
            foreach (var (closeBox, action) in new[] { (true, "imported"), (false, "already present") })
            {
                window.Get<Button>("SetupComputerButton").Press();
                await window.AnswerAsync("Set up this computer", "YesButton");
                if (closeBox) await window.AnswerAsync("Set up this computer", "YesButton");
                await Gui.Until(() => result.Text!.StartsWith("Setup "));
                // The per-profile lines follow the three step lines, in manifest order.
                Assert.Equal(string.Join("\n", expected.Append($"  [OK] OSINT-BASE: {action}").Append($"  [OK] PERSONA-04: {action}")), result.Text);
                Assert.True(browser.HasExited);
                await Gui.Until(() => window.Get<Button>("SetupComputerButton").IsEnabled);
                // Clearing the text makes the next Until wait for a new 'Setup ' result instead of
                // matching the previous one.
                result.Text = "";
            }
            // Only PERSONA-04 gets a record, so a single element shows the second run added no
            // duplicate.
            Assert.Single(JsonDocument.Parse(File.ReadAllText(Path.Combine(dataRoot, "registry.json"))).RootElement.EnumerateArray());
        }
        finally { Unbundle(); }
        window.Close();
    }
}
