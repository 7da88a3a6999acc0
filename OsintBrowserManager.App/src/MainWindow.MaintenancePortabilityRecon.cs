/*
 * Runs the maintenance, portability and passive recon actions behind the main window's buttons.
 * Each click handler returns at once when `_cli` is null, disables its own button while the `_cli`
 * call runs, and writes the outcome or the exception message to a result text block. A `finally`
 * block turns the button back on (and hides any progress bar), whether the call succeeded, failed
 * or was cancelled. Repair, setup and import call `RefreshAllAsync` after success so the rest of
 * the window shows the changed profiles. Recon cleans up the typed domain with
 * `NormalizeDomainInput`, then renders the returned `InfraReconResult` as plain text through
 * `FormatReconResult`.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using OsintBrowserManager.App.Controls;
using OsintBrowserManager.App.Models;
using OsintBrowserManager.App.Services;

namespace OsintBrowserManager.App;

public partial class MainWindow : ChromelessWindow
{
    /// <summary>
    /// Backs up the configuration, showing "Backing up..." while it waits. The catch matters
    /// because this is `async void`: an exception that escaped would not return to the caller, and
    /// the button would stay disabled.
    /// </summary>
    private async void BackupButton_Click(object? sender, RoutedEventArgs e)
    {
        // With no `_cli` there is nothing to call, so the click is silently ignored; the same
        // guard opens every handler here.
        if (_cli == null)
        {
            return;
        }
        BackupButton.IsEnabled = false;
        MaintenanceResultText.Text = "Backing up...";
        try
        {
            var result = await _cli.BackupAsync();
            MaintenanceResultText.Text = $"Backup created: {result.Destination} ({result.Files.Count} file(s))";
        }
        catch (Exception ex)
        {
            MaintenanceResultText.Text = "Backup failed: " + ex.Message;
        }
        finally
        {
            BackupButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Works in two phases: it fetches the repair plan first to build an informed confirmation, and
    /// only calls `RepairAsync` after the user answers Yes.
    /// </summary>
    private async void RepairButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_cli == null)
        {
            return;
        }
        // The button goes off before the plan is fetched, so a second click cannot open a second
        // confirmation while the first is still pending.
        RepairButton.IsEnabled = false;
        try
        {
            var plan = await _cli.GetRepairPlanAsync();
            // The Firefox warning is appended only when the plan reports that Firefox will be
            // closed; otherwise an empty string is added.
            var message =
                "This will regenerate the canonical configuration for: " +
                string.Join(", ", plan.ProfilesAffected) + "\n\n" +
                "A configuration backup is taken first." +
                (plan.WillCloseFirefox ? "\n\nFirefox is currently running and will be closed." : "");
            var choice = await AppMessageBox.ShowAsync(this, message, "Repair",
                AppMessageBoxButtons.YesNo, AppMessageBoxIcon.Warning);
            // Any answer other than Yes returns here, and the `finally` block still turns the
            // button back on.
            if (choice != AppMessageBoxResult.Yes)
            {
                return;
            }
            MaintenanceResultText.Text = "Repairing...";
            var result = await _cli.RepairAsync();
            // Counts the per-profile results flagged `Repaired`. For example, three results with
            // two repaired read "2/3 profile(s) repaired."
            var repaired = result.Results.Count(r => r.Repaired);
            MaintenanceResultText.Text =
                $"Repair complete. Backup: {result.BackupLocation}. {repaired}/{result.Results.Count} profile(s) repaired.";
            // An exception from this refresh lands in the same catch below and is shown with the
            // "Repair failed" prefix.
            await RefreshAllAsync();
        }
        catch (Exception ex)
        {
            MaintenanceResultText.Text = "Repair failed: " + ex.Message;
        }
        finally
        {
            RepairButton.IsEnabled = true;
        }
    }

    private async void PackageButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_cli == null)
        {
            return;
        }
        // The save picker runs before any controls are disabled. Cancelling it yields null, and
        // the method then returns with the UI untouched.
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Create portable package",
            SuggestedFileName = "OSINT-Browser-Manager-Package.zip",
            FileTypeChoices = new[]
            {
                new FilePickerFileType("Zip archive") { Patterns = new[] { "*.zip" } },
            },
        });
        if (file == null)
        {
            return;
        }
        PackageButton.IsEnabled = false;
        // The progress bar is shown only for long operations; the `finally` block hides it again
        // on every path after this point.
        PortabilityProgressBar.IsVisible = true;
        PortabilityResultText.Text = "Building package... this publishes the GUI fresh and can take up to a minute or two.";
        try
        {
            // `file.Path` is a URI from the storage provider; `LocalPath` turns it into the
            // filesystem path the CLI expects.
            var result = await _cli.CreatePackageAsync(file.Path.LocalPath);
            // When the GUI was left out, the package warnings are joined with spaces to explain
            // why.
            var guiText = result.GuiIncluded ? "GUI included." : "GUI NOT included: " + string.Join(" ", result.Warnings);
            PortabilityResultText.Text =
                $"Package written: {result.OutputPath} ({result.ProfileCount} profile(s): {string.Join(", ", result.Profiles)}). {guiText}";
        }
        catch (Exception ex)
        {
            PortabilityResultText.Text = "Package failed: " + ex.Message;
        }
        finally
        {
            PackageButton.IsEnabled = true;
            PortabilityProgressBar.IsVisible = false;
        }
    }

    /// <summary>
    /// Exports the profile manifest to a user-chosen JSON file. The result reports both the
    /// manifest path and the path of its integrity hash file.
    /// </summary>
    private async void ExportProfilesButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_cli == null)
        {
            return;
        }
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Export profile manifest",
            SuggestedFileName = "profile-export.json",
            FileTypeChoices = new[]
            {
                new FilePickerFileType("JSON file") { Patterns = new[] { "*.json" } },
            },
        });
        if (file == null)
        {
            return;
        }
        ExportProfilesButton.IsEnabled = false;
        PortabilityResultText.Text = "Exporting...";
        try
        {
            var result = await _cli.ExportProfilesAsync(file.Path.LocalPath);
            PortabilityResultText.Text =
                $"Manifest written: {result.OutputPath} ({result.ProfileCount} profile(s)). Integrity hash: {result.IntegrityFilePath}";
        }
        catch (Exception ex)
        {
            PortabilityResultText.Text = "Export failed: " + ex.Message;
        }
        finally
        {
            ExportProfilesButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// The confirmation text states the whole scope of setup before anything runs; only Yes
    /// continues.
    /// </summary>
    private async void SetupComputerButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_cli == null)
        {
            return;
        }
        var choice = await AppMessageBox.ShowAsync(this,
            "This sets up this computer in one step: it finds Firefox (and installs it with winget if missing), " +
            "imports every bundled profile fresh and empty (no cookies, logins, or session data ever transfer), and " +
            "checks each one is ready. Anything already set up is left alone. Continue?",
            "Set up this computer", AppMessageBoxButtons.YesNo, AppMessageBoxIcon.Information);
        if (choice != AppMessageBoxResult.Yes)
        {
            return;
        }
        SetupComputerButton.IsEnabled = false;
        PortabilityProgressBar.IsVisible = true;
        PortabilityResultText.Text = "Setting up...";
        try
        {
            // `setup` is assigned on both paths: by the first call, or by the retry after the user
            // agrees to close Firefox.
            SetupResult setup;
            try
            {
                // The first attempt passes false; a `ConfirmationRequiredException` then signals
                // that a running Firefox must be closed first.
                setup = await _cli.SetupThisComputerAsync(false, null);
            }
            catch (ConfirmationRequiredException confirmEx)
            {
                // Closing the running Firefox needs the user's confirmation before retrying.
                var closeChoice = await AppMessageBox.ShowAsync(this,
                    confirmEx.Message + "\n\nClose it and continue?",
                    "Set up this computer", AppMessageBoxButtons.YesNo, AppMessageBoxIcon.Warning);
                // Declining leaves a "Setup cancelled." message and returns; the `finally` block
                // still hides the progress bar and turns the button back on.
                if (closeChoice != AppMessageBoxResult.Yes)
                {
                    PortabilityResultText.Text = "Setup cancelled.";
                    return;
                }
                // The retry passes true. Any exception here, including another confirmation
                // request, is not caught by the inner catch and goes to the outer one as "Setup
                // failed".
                setup = await _cli.SetupThisComputerAsync(true, null);
            }
            // The report starts with a one-line verdict from `Success`, then one line per step,
            // then one line per profile.
            var lines = new List<string>
            {
                setup.Success ? "Setup complete -- everything is ready." : "Setup did not finish -- see the items marked FAIL.",
            };
            foreach (var step in setup.Steps)
            {
                lines.Add($"  [{step.Status}] {step.Step}: {step.Detail}");
            }
            foreach (var profile in setup.Profiles)
            {
                // A profile with `Ready` false is marked FAIL. `Detail` is appended after " -- "
                // only when it is non-empty.
                lines.Add($"  [{(profile.Ready ? "OK" : "FAIL")}] {profile.Name}: {profile.Action}" +
                    (string.IsNullOrEmpty(profile.Detail) ? "" : " -- " + profile.Detail));
            }
            PortabilityResultText.Text = string.Join("\n", lines);
            await RefreshAllAsync();
        }
        catch (Exception ex)
        {
            PortabilityResultText.Text = "Setup failed: " + ex.Message;
        }
        finally
        {
            PortabilityProgressBar.IsVisible = false;
            SetupComputerButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Imports profiles from a manifest, defaulting to the bundled `Config\profile-export.json`
    /// under `ManagerRoot`.
    /// </summary>
    private async void ImportProfilesButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_cli == null)
        {
            return;
        }
        // The picker starts in the bundled Config folder; if nothing is picked,
        // the bundled manifest is used when it exists.
        var configDir = Path.Combine(_cli.ManagerRoot, "Config");
        var bundled = Path.Combine(configDir, "profile-export.json");
        IStorageFolder? suggestedFolder = null;
        try
        {
            // A failed lookup leaves `suggestedFolder` null, and a null start location lets the
            // picker use its default folder.
            suggestedFolder = await StorageProvider.TryGetFolderFromPathAsync(configDir);
        }
        catch
        {
            // Ignore -- falls back to the picker's default location.
        }
        var picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose a profile export manifest to import",
            AllowMultiple = false,
            SuggestedStartLocation = suggestedFolder,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("JSON file") { Patterns = new[] { "*.json" } },
            },
        });
        // If the picker returns nothing, the bundled manifest is used when the file exists;
        // otherwise `chosen` stays null and the import is abandoned.
        var chosen = picked.Count > 0 ? picked[0].Path.LocalPath
            : (File.Exists(bundled) ? bundled : null);
        if (chosen == null)
        {
            return;
        }
        // The confirmation is shown even when the bundled fallback was chosen without picking, so
        // nothing is imported without a Yes.
        var choice = await AppMessageBox.ShowAsync(this,
            "This creates each profile in the manifest fresh and empty on THIS machine via Firefox's own -CreateProfile. " +
            "It never copies cookies, logins, or session data, and never overwrites a profile that already exists here. Continue?",
            "Import Profiles", AppMessageBoxButtons.YesNo, AppMessageBoxIcon.Information);
        if (choice != AppMessageBoxResult.Yes)
        {
            return;
        }
        ImportProfilesButton.IsEnabled = false;
        PortabilityResultText.Text = "Importing...";
        try
        {
            var result = await _cli.ImportProfilesAsync(chosen);
            // Splits the results into three disjoint groups: imported; not imported with code
            // ALREADY_EXISTS; and every other non-imported result, which counts as failed.
            var imported = result.Results.Where(r => r.Imported).ToList();
            var existing = result.Results.Where(r => !r.Imported && r.Code == "ALREADY_EXISTS").ToList();
            var failed = result.Results.Where(r => !r.Imported && r.Code != "ALREADY_EXISTS").ToList();
            var lines = new List<string>
            {
                $"{imported.Count} imported, {existing.Count} already present, {failed.Count} failed.",
            };
            // The explanation appears only when every result is ALREADY_EXISTS. The `Count > 0`
            // check stops an empty result list from matching, since 0 == 0.
            if (existing.Count == result.Results.Count && result.Results.Count > 0)
            {
                lines.Add("Every bundled profile already exists on this machine, so nothing was touched -- expected if you're " +
                    "testing on the same computer this package was built on (its default location is the same one). " +
                    "Copy the package to a different computer to see a real import.");
            }
            foreach (var item in imported)
            {
                lines.Add("  [OK] " + item.Name + ": imported");
            }
            foreach (var item in existing)
            {
                lines.Add("  --   " + item.Name + ": already present (nothing overwritten)");
            }
            foreach (var item in failed)
            {
                lines.Add("  [FAIL] " + item.Name + ": FAILED -- " + item.Reason);
            }
            PortabilityResultText.Text = string.Join("\n", lines);
            await RefreshAllAsync();
        }
        catch (Exception ex)
        {
            PortabilityResultText.Text = "Import failed: " + ex.Message;
        }
        finally
        {
            ImportProfilesButton.IsEnabled = true;
        }
    }

    // A pasted http(s) URL is reduced to its host; anything else only loses
    // trailing slashes.
    private static string NormalizeDomainInput(string input)
    {
        if (Uri.TryCreate(input, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            return uri.Host;
        }
        return input.TrimEnd('/');
    }

    private async void RunReconButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_cli == null)
        {
            return;
        }
        // The input is trimmed before it is normalized; a null `Text` becomes an empty string,
        // which the next check rejects.
        var domain = NormalizeDomainInput(ReconDomainBox.Text?.Trim() ?? "");
        // The check runs after normalization, so input such as "///" trims to empty and is
        // rejected here.
        if (string.IsNullOrWhiteSpace(domain))
        {
            ReconResultsBox.Text = "Enter a domain first (e.g. example.com).";
            return;
        }
        RunReconButton.IsEnabled = false;
        ReconProgressBar.IsVisible = true;
        ReconResultsBox.Text = "Running passive recon against " + domain + "...";
        try
        {
            var result = await _cli.InfraReconAsync(domain);
            ReconResultsBox.Text = FormatReconResult(result);
        }
        catch (Exception ex)
        {
            ReconResultsBox.Text = "Recon failed: " + ex.Message;
        }
        finally
        {
            RunReconButton.IsEnabled = true;
            ReconProgressBar.IsVisible = false;
        }
    }

    /// <summary>
    /// Builds the report as one section per data source in a fixed order: DNS, RDAP, certificate
    /// transparency, subdomain resolution, IP ownership, Shodan. A blank line separates the
    /// sections, and all lines are joined with "\n".
    /// </summary>
    private static string FormatReconResult(InfraReconResult result)
    {
        var lines = new List<string>
        {
            "PASSIVE INFRASTRUCTURE RECON: " + result.Domain,
            new string('=', 48),
            "",
            "DNS records:",
        };
        // Record types with no values are skipped. The `-6` format pads the key, so an A record
        // prints as "A" followed by five spaces, then the values joined by ", ".
        foreach (var kv in result.Dns.Records)
        {
            if (kv.Value.Count > 0)
            {
                lines.Add($"  {kv.Key,-6} {string.Join(", ", kv.Value)}");
            }
        }
        // DNS errors are listed as warnings after the records rather than replacing them, so
        // partial results still show.
        foreach (var err in result.Dns.Errors)
        {
            lines.Add("  [WARN] DNS: " + err);
        }
        lines.Add("");

        lines.Add("RDAP (registration data):");
        if (result.Rdap.Available)
        {
            // Show where the registration data came from.
            var rdapSource = result.Rdap.Provider == "direct" ? "authoritative registry, direct" : "rdap.org (aggregator)";
            lines.Add("  Source:                      " + rdapSource);
            foreach (var ev in result.Rdap.Events)
            {
                // The event action is padded to 28 characters so the dates line up with the values
                // of the Source, Nameservers and Status labels.
                lines.Add($"  {ev.Action,-28} {ev.Date}");
            }
            if (result.Rdap.Nameservers.Count > 0)
            {
                lines.Add("  Nameservers:                 " + string.Join(", ", result.Rdap.Nameservers));
            }
            if (result.Rdap.Status.Count > 0)
            {
                lines.Add("  Status:                      " + string.Join(", ", result.Rdap.Status));
            }
        }
        else
        {
            // When RDAP is unavailable, the whole section collapses to one warning that carries
            // its reason.
            lines.Add("  [WARN] RDAP unavailable: " + result.Rdap.Reason);
        }
        lines.Add("");

        lines.Add("Certificate transparency (crt.sh):");
        if (result.CertificateTransparency.Available)
        {
            // The summary reports the unique subdomain count against the total number of
            // certificates, so the two figures can differ.
            lines.Add($"  {result.CertificateTransparency.Subdomains.Count} unique subdomain(s) across {result.CertificateTransparency.CertificateCount} certificate(s)");
            foreach (var sub in result.CertificateTransparency.Subdomains)
            {
                lines.Add("    " + sub);
            }
        }
        else
        {
            lines.Add("  [WARN] crt.sh unavailable: " + result.CertificateTransparency.Reason);
        }
        // Text is added only when the subdomain cap dropped some entries. For example, 5 skipped
        // gives ", 5 skipped (cap reached)".
        var skippedText = result.SubdomainsSkippedCount > 0 ? $", {result.SubdomainsSkippedCount} skipped (cap reached)" : "";
        lines.Add("");

        lines.Add($"Subdomain resolution ({result.SubdomainsResolvedCount} resolved{skippedText}):");
        foreach (var row in result.SubdomainResolution)
        {
            // Rows with IPs print as an aligned table line; rows with errors print as a warning;
            // rows with neither are left out.
            if (row.IPs.Count > 0)
            {
                lines.Add($"  {row.Hostname,-32} {string.Join(", ", row.IPs)}");
            }
            else if (row.Errors.Count > 0)
            {
                lines.Add("  [WARN] " + row.Hostname + ": " + string.Join("; ", row.Errors));
            }
        }
        lines.Add("");

        lines.Add("IP / ASN ownership (apex + resolved subdomains):");
        foreach (var ownership in result.IpOwnership)
        {
            // `Available` picks between a full ownership line (name, country, address range) and a
            // warning that carries the reason.
            lines.Add(ownership.Available
                ? $"  {ownership.IpAddress,-40} {ownership.Name} ({ownership.Country}) [{ownership.StartAddress} - {ownership.EndAddress}]"
                : $"  [WARN] {ownership.IpAddress}: {ownership.Reason}");
        }
        lines.Add("");

        lines.Add("Shodan (per-IP scan history):");
        // Without a configured key, the lookups are not read at all and only the setup hint is
        // printed.
        if (!result.ShodanConfigured)
        {
            lines.Add("  Not configured -- add Config\\secrets.json with a shodanApiKey field to enable.");
        }
        else
        {
            foreach (var lookup in result.ShodanLookups)
            {
                if (lookup.Available)
                {
                    lines.Add($"  {lookup.IpAddress,-16} ports: {string.Join(", ", lookup.Ports)}");
                    if (!string.IsNullOrEmpty(lookup.Organization))
                    {
                        lines.Add("    org: " + lookup.Organization);
                    }
                    foreach (var service in lookup.Services)
                    {
                        // Product and version are joined and trimmed, so an empty version leaves
                        // no trailing space. An empty product prints nothing, even when a version
                        // is present.
                        var product = string.IsNullOrEmpty(service.Product) ? "" : (service.Product + " " + service.Version).Trim();
                        lines.Add($"    {service.Port}/{service.Transport}  {product}");
                    }
                }
                else
                {
                    lines.Add("  [WARN] " + lookup.IpAddress + ": " + lookup.Reason);
                }
            }
        }

        return string.Join("\n", lines);
    }
}
