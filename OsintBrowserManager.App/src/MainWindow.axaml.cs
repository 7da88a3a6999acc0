/*
 * Main window of a desktop front end that drives an OSINT browser command-line service: it lists
 * managed Firefox profiles, verifies and launches them, edits settings and creates or edits
 * personas. Every action goes through one OsintCliService created in the constructor; if that
 * creation fails, the error is kept and shown once the window opens, and the process then exits.
 * RefreshAllAsync is the central reload: it rebuilds the profile rows from preflight results and
 * then fills the settings panel. Most handlers end by calling it, so their changes appear in the
 * grid. After a launch that reports a process id, a NetworkStateWatcher reports network changes
 * through a banner, and only one watcher is kept at a time.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using OsintBrowserManager.App.Controls;
using OsintBrowserManager.App.Models;
using OsintBrowserManager.App.Services;
using OsintBrowserManager.App.ViewModels;

namespace OsintBrowserManager.App;

public partial class MainWindow : ChromelessWindow
{
    /// <summary>
    /// Null only when the service could not be created; every handler checks this first and does
    /// nothing while it is null.
    /// </summary>
    private readonly OsintCliService? _cli;
    /// <summary>
    /// Set together with a null _cli; OnOpenedAsync shows it and exits the process.
    /// </summary>
    private readonly string? _cliInitError;
    /// <summary>
    /// Bound once as the grid's ItemsSource, so refreshes clear and refill this same collection and
    /// never replace it.
    /// </summary>
    private readonly ObservableCollection<ProfileRowViewModel> _profiles = new();
    /// <summary>
    /// The single watcher for the most recently launched browser; it is replaced on each launch and
    /// stopped when the window closes.
    /// </summary>
    private NetworkStateWatcher? _networkWatcher;

    public MainWindow()
    {
        // Only FileNotFoundException is caught here, so the window can still be built and explain
        // the missing script to the user; any other construction error propagates.
        try
        {
            _cli = new OsintCliService();
        }
        catch (FileNotFoundException ex)
        {
            _cliInitError =
                "OSINT Browser Manager could not find its own files (OSINT-Browser.ps1) near this .exe.\n\n" +
                "This usually happens when the app is run straight out of an unextracted .zip file, or only part " +
                "of the package was copied somewhere.\n\n" +
                "Fix: right-click the downloaded .zip, choose \"Extract All...\", then run " +
                "App\\OsintBrowserManager.App.exe from the extracted folder (not from inside the .zip).\n\n" +
                "Details: " + ex.Message;
        }

        // Runs even when the service failed to start, because the error dialog needs a live window
        // as its owner.
        InitializeComponent();
        AttachTitleBarDrag(this.FindControl<Grid>("TitleBarRow"));

        ProfilesGrid.ItemsSource = _profiles;

        // Loading waits for Opened so dialogs have a shown owner window to attach to.
        Opened += async (_, _) => await OnOpenedAsync();
        Closing += (_, _) => _networkWatcher?.Stop();
    }

    private async Task OnOpenedAsync()
    {
        if (_cliInitError is not null)
        {
            await AppMessageBox.ShowAsync(this, _cliInitError, "Cannot start -- files not found",
                AppMessageBoxButtons.Ok, AppMessageBoxIcon.Error);
            Environment.Exit(1);
            return;
        }

        await RefreshAllAsync();
    }

    private void Minimize_Click(object? sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void MaximizeRestore_Click(object? sender, RoutedEventArgs e)
        => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    private void CloseWindow_Click(object? sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Any FAIL outranks any WARN. For example, statuses FAIL, WARN, FAIL give "NOT HARDENED (2
    /// issue(s))", WARN and PASS give "Hardened (with notes)", and an empty list gives "Hardened".
    /// </summary>
    private static string ComputeHardenedState(IEnumerable<CheckItem> checks)
    {
        // Materialised once, because the sequence is enumerated up to three times below.
        var list = checks.ToList();
        if (list.Any(c => c.Status == "FAIL"))
            return $"NOT HARDENED ({list.Count(c => c.Status == "FAIL")} issue(s))";
        if (list.Any(c => c.Status == "WARN"))
            return "Hardened (with notes)";
        return "Hardened";
    }

    // ---- Status / detail ----

    private async Task RefreshAllAsync()
    {
        if (_cli is null) return;

        // Disabled for the whole reload so a second click cannot run a parallel refresh against
        // the same collection; the finally block always enables it again.
        RefreshButton.IsEnabled = false;
        OverallStatusText.Text = "Loading...";

        try
        {
            var (firefox, proton, preflights, _) = await _cli.GetStatusAsync();

            // Rows are rebuilt as new objects, so audit results and hardened state stored by an
            // earlier Verify are dropped on every refresh.
            _profiles.Clear();
            foreach (var pf in preflights)
            {
                _profiles.Add(new ProfileRowViewModel
                {
                    Name = pf.Profile,
                    Type = pf.Profile == "OSINT-BASE" ? "base" : "persona",
                    Policy = pf.Policy,
                    LaunchReadiness = pf.CanLaunch ? "Ready" : "Blocked: " + pf.BlockReason,
                    VpnAssessment = pf.Proton?.Assessment ?? "Unknown",
                    CanLaunch = pf.CanLaunch,
                    LastPreflight = pf
                });
            }

            OverallStatusText.Text = firefox.ExecutableFound
                ? $"Firefox: {firefox.ExecutablePath}   |   VPN: {proton.Assessment}"
                : $"Firefox not found -- see Settings > Get started";

            // The Firefox state already fetched is passed on, so LoadSettingsAsync skips its own
            // audit call.
            await LoadSettingsAsync(firefox);
        }
        catch (Exception ex)
        {
            OverallStatusText.Text = "Error loading status.";
            await AppMessageBox.ShowAsync(this, ex.Message, "OSINT Browser Manager",
                AppMessageBoxButtons.Ok, AppMessageBoxIcon.Error);
        }
        finally
        {
            RefreshButton.IsEnabled = true;
        }
    }

    private async Task LoadSettingsAsync(FirefoxEnvironment? knownFirefox = null)
    {
        if (_cli is null) return;

        try
        {
            // When called without a known state it asks for a full audit and uses only its Firefox
            // part.
            var firefox = knownFirefox ?? (await _cli.GetAuditAsync()).Firefox;

            FirefoxStatusText.Text = firefox.ExecutableFound
                ? $"Firefox is installed: {firefox.ExecutablePath}"
                : "Firefox was not found on this machine.";

            // The install button is offered only while Firefox is missing.
            InstallFirefoxButton.IsEnabled = !firefox.ExecutableFound;

            var settings = await _cli.GetSettingsAsync();
            SettingsDataRootBox.Text = settings.DataRoot;
            SettingsVpnProviderBox.Text = settings.VpnProvider;
            SettingsOsintBasePolicyCombo.Text = settings.OsintBaseLaunchPolicy;
            SettingsPersonaPolicyCombo.Text = settings.PersonaLaunchPolicy;
            SettingsShortcutsCheck.IsChecked = settings.CreateDesktopShortcuts;
            SettingsPrefixBox.Text = settings.ManagedProfilePrefix;
            SettingsThemeBox.Text = settings.Theme;
        }
        catch (Exception ex)
        {
            // Errors are reported in this text field and not rethrown, so a settings failure does
            // not make RefreshAllAsync show its error dialog.
            FirefoxStatusText.Text = $"Could not read settings: {ex.Message}";
        }
    }

    private async void RefreshButton_Click(object? sender, RoutedEventArgs e) => await RefreshAllAsync();

    private void ProfilesGrid_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // When the selection is cleared, the checks list keeps showing the previous row's checks.
        if (ProfilesGrid.SelectedItem is ProfileRowViewModel row)
        {
            // A full audit from Verify is preferred over the preflight checks; with neither, the
            // list is emptied.
            var checks = row.LastAudit?.Checks ?? row.LastPreflight?.Checks ?? new List<CheckItem>();
            ChecksList.ItemsSource = checks.Select(c => new CheckRowViewModel(c)).ToList();
        }
    }

    private async void VerifyButton_Click(object? sender, RoutedEventArgs e)
    {
        // Each row's button carries its view model in Tag; a click from any other sender is
        // ignored.
        if (_cli is null || sender is not Button { Tag: ProfileRowViewModel row } button) return;

        button.IsEnabled = false;
        try
        {
            // One call returns the preflight, the audit and further values for a single profile;
            // only the first two are used here.
            var (pf, audit, _, _) = await _cli.GetProfileStatusAsync(row.Name);
            row.LastAudit = audit;
            row.LastPreflight = pf;
            row.HardenedState = ComputeHardenedState(audit.Checks);
            row.LaunchReadiness = pf.CanLaunch ? "Ready" : "Blocked: " + pf.BlockReason;
            row.CanLaunch = pf.CanLaunch;
            // Keeps the earlier assessment when this preflight has no Proton data.
            row.VpnAssessment = pf.Proton?.Assessment ?? row.VpnAssessment;

            // The checks list is replaced only if the verified row is still selected, so another
            // row's checks are not overwritten.
            if (ProfilesGrid.SelectedItem == row)
                ChecksList.ItemsSource = audit.Checks.Select(c => new CheckRowViewModel(c)).ToList();
        }
        catch (Exception ex)
        {
            await AppMessageBox.ShowAsync(this, ex.Message, "Verify hardened state",
                AppMessageBoxButtons.Ok, AppMessageBoxIcon.Error);
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    private async void LaunchButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_cli is null || sender is not Button { Tag: ProfileRowViewModel row } button) return;

        // Launching needs an explicit Yes; closing the dialog or answering No leaves everything
        // unchanged.
        var confirm = await AppMessageBox.ShowAsync(this,
            $"Launch Firefox with profile '{row.Name}'?",
            "Launch", AppMessageBoxButtons.YesNo, AppMessageBoxIcon.Warning);
        if (confirm != AppMessageBoxResult.Yes) return;

        button.IsEnabled = false;
        try
        {
            var outcome = await _cli.LaunchProfileAsync(row.Name);
            // A blocked launch comes back as an outcome rather than an exception, with a generic
            // message when no reason is given.
            if (!outcome.Launched)
            {
                await AppMessageBox.ShowAsync(this, outcome.Reason ?? "Launch was blocked.", "Launch",
                    AppMessageBoxButtons.Ok, AppMessageBoxIcon.Warning);
                return;
            }

            // Monitoring starts only when the service reports a process id; without one the launch
            // succeeds without any watcher.
            if (outcome.ProcessId is { } pid)
            {
                // The old watcher is stopped and its banner hidden first, so only the newest
                // browser is tracked.
                _networkWatcher?.Stop();
                HideNetworkBanner();

                // A fresh status read supplies the current Proton state to the new watcher.
                var (_, proton, _, _) = await _cli.GetStatusAsync();
                _networkWatcher = new NetworkStateWatcher(
                    _cli,
                    proton,
                    pid,
                    onChanged: (detail, severe) => ShowNetworkBanner(detail, severe),
                    onProtectionRestored: () => HideNetworkBanner(),
                    onBrowserClosed: () => HideNetworkBanner());
                _networkWatcher.Start();
            }
        }
        catch (Exception ex)
        {
            await AppMessageBox.ShowAsync(this, ex.Message, "Launch",
                AppMessageBoxButtons.Ok, AppMessageBoxIcon.Error);
        }
        finally
        {
            // Re-enabled from the row's launch readiness, so a blocked profile's button stays
            // disabled.
            button.IsEnabled = row.CanLaunch;
        }
    }

    private void ShowNetworkBanner(string detail, bool severe)
    {
        NetworkStateBannerText.Text = detail;
        // The severe flag chooses the first colour, otherwise the second; a new brush is made on
        // each call.
        NetworkStateBanner.Background = new SolidColorBrush(Color.Parse(severe ? "#F85149" : "#D29922"));
        NetworkStateBanner.IsVisible = true;
    }

    private void HideNetworkBanner() => NetworkStateBanner.IsVisible = false;

    /// <summary>
    /// Dismissing only hides the banner; the watcher keeps running and can show it again.
    /// </summary>
    private void NetworkStateBannerDismiss_Click(object? sender, RoutedEventArgs e) => HideNetworkBanner();

    private async void InstallFirefoxButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_cli is null) return;

        var confirm = await AppMessageBox.ShowAsync(this,
            "This will install Mozilla Firefox on this machine via winget (Windows Package Manager). Continue?",
            "Install Firefox", AppMessageBoxButtons.YesNo, AppMessageBoxIcon.Warning);
        if (confirm != AppMessageBoxResult.Yes) return;

        InstallFirefoxButton.IsEnabled = false;
        InstallFirefoxResultText.Text = "Installing... this can take a minute.";
        try
        {
            var outcome = await _cli.InstallFirefoxAsync();
            // Three outcomes are distinguished: Firefox already present, newly installed, or
            // winget finished without Firefox being found, in which case the exit code and any
            // captured output lines are shown.
            if (outcome.AlreadyPresent)
                InstallFirefoxResultText.Text = $"Firefox is already installed: {outcome.FirefoxPath}";
            else if (outcome.Installed)
                InstallFirefoxResultText.Text = $"Firefox installed: {outcome.FirefoxPath}";
            else
                InstallFirefoxResultText.Text =
                    $"winget finished (exit code {outcome.ExitCode}) but Firefox could not be located afterward. " +
                    $"A restart may be required.{(outcome.Output.Count > 0 ? "\n" + string.Join("\n", outcome.Output) : "")}";

            // The refresh is what re-enables the install button on success, through
            // LoadSettingsAsync.
            await RefreshAllAsync();
        }
        catch (Exception ex)
        {
            InstallFirefoxResultText.Text = $"Install failed: {ex.Message}";
            // After a finished install the refresh has set the button from the Firefox state.
            InstallFirefoxButton.IsEnabled = true;
        }
    }

    // ---- Settings ----

    private async void SaveSettingsButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_cli is null) return;

        // Checked with case-sensitive string equality, so values such as "Strict", " warn" or an
        // empty combo are all rejected before anything is saved.
        var policies = new[] { "strict", "warn", "disabled" };
        if (!policies.Contains(SettingsOsintBasePolicyCombo.Text) || !policies.Contains(SettingsPersonaPolicyCombo.Text))
        {
            SaveSettingsResultText.Text = "Launch policy must be one of: strict, warn, disabled.";
            return;
        }

        SaveSettingsButton.IsEnabled = false;
        SaveSettingsResultText.Text = "Saving...";
        try
        {
            var settings = new OsintSettings
            {
                DataRoot = SettingsDataRootBox.Text?.Trim() ?? "",
                VpnProvider = SettingsVpnProviderBox.Text?.Trim() ?? "",
                OsintBaseLaunchPolicy = SettingsOsintBasePolicyCombo.Text,
                PersonaLaunchPolicy = SettingsPersonaPolicyCombo.Text,
                CreateDesktopShortcuts = SettingsShortcutsCheck.IsChecked == true,
                ManagedProfilePrefix = SettingsPrefixBox.Text?.Trim() ?? "",
                Theme = SettingsThemeBox.Text?.Trim() ?? ""
            };

            await _cli.SaveSettingsAsync(settings);
            SaveSettingsResultText.Text = "Saved.";

            // Reloads rows and settings, so launch readiness reflects the new policies.
            await RefreshAllAsync();
        }
        catch (Exception ex)
        {
            SaveSettingsResultText.Text = $"Save failed: {ex.Message}";
        }
        finally
        {
            SaveSettingsButton.IsEnabled = true;
        }
    }

    private async void NewPersonaButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_cli is null) return;

        var dialog = new NewPersonaDialog();
        var confirmed = await dialog.ShowAsync(this);
        if (!confirmed) return;

        NewPersonaButton.IsEnabled = false;
        try
        {
            NewPersonaResult result;
            try
            {
                // The first attempt always asks without confirmation, so the user is prompted only
                // when the service demands it.
                result = await _cli.NewPersonaAsync(dialog.PersonaName, dialog.Purpose, dialog.Notes, confirmEphemeral: false);
            }
            catch (ConfirmationRequiredException confEx)
            {
                var proceed = await AppMessageBox.ShowAsync(this, confEx.Message,
                    "New Persona", AppMessageBoxButtons.YesNo, AppMessageBoxIcon.Warning);
                // Declining returns from inside the try, and the finally block still re-enables
                // the button.
                if (proceed != AppMessageBoxResult.Yes)
                    return;

                // The retry passes confirmation; if it fails, the exception falls through to the
                // outer catch.
                result = await _cli.NewPersonaAsync(dialog.PersonaName, dialog.Purpose, dialog.Notes, confirmEphemeral: true);
            }

            // After the success message, a refresh adds the new persona to the grid.
            await AppMessageBox.ShowAsync(this, $"Persona '{result.Name}' created.\n\nLaunch it once to initialize Firefox.",
                "New Persona", AppMessageBoxButtons.Ok, AppMessageBoxIcon.Information);
            await RefreshAllAsync();
        }
        catch (Exception ex)
        {
            await AppMessageBox.ShowAsync(this, ex.Message, "New Persona",
                AppMessageBoxButtons.Ok, AppMessageBoxIcon.Error);
        }
        finally
        {
            NewPersonaButton.IsEnabled = true;
        }
    }

    private async void EditPersonaButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_cli is null || sender is not Button { Tag: ProfileRowViewModel row } button) return;

        button.IsEnabled = false;
        try
        {
            // The third value is the profile's registry record; without it there is nothing to
            // prefill the edit dialog with.
            var (_, _, record, _) = await _cli.GetProfileStatusAsync(row.Name);
            if (record is null)
            {
                await AppMessageBox.ShowAsync(this, $"No registry entry found for '{row.Name}'.", "Edit Persona",
                    AppMessageBoxButtons.Ok, AppMessageBoxIcon.Warning);
                return;
            }

            var dialog = new EditPersonaDialog(row.Name, record);
            var confirmed = await dialog.ShowAsync(this);
            if (!confirmed) return;

            // Changes are saved only when the dialog is confirmed; no refresh follows, since none
            // of the edited fields are grid columns.
            await _cli.EditPersonaAsync(row.Name, dialog.Purpose, dialog.CoverStory, dialog.PersonaStatus,
                dialog.Services, dialog.Email, dialog.SocialAccounts, dialog.Notes);

            await AppMessageBox.ShowAsync(this, $"'{row.Name}' updated.", "Edit Persona",
                AppMessageBoxButtons.Ok, AppMessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            await AppMessageBox.ShowAsync(this, ex.Message, "Edit Persona",
                AppMessageBoxButtons.Ok, AppMessageBoxIcon.Error);
        }
        finally
        {
            // Re-enabled only for persona rows, whatever the outcome.
            button.IsEnabled = row.IsPersona;
        }
    }
}
