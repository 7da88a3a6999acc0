/*
 * Loads the settings page from a settings file with non-default launch policies, then checks the
 * Firefox status and each field. A policy typed by hand outside strict, warn and disabled is
 * refused in the window, while the item picked in the combo is what gets saved. After saving a new
 * data root, the test waits for the result text, a finished refresh and the new root's profile
 * grid. It then reads settings.json back and checks that the rows follow the saved policy.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;

namespace OsintBrowserManager.Tests;

public class SettingsTests
{
    [AvaloniaFact]
    public async Task Settings_LoadSaveAndRepointTheDataRoot()
    {
        var dataRoot = Env.Fresh(basePolicy: "warn", personaPolicy: "disabled");
        var window = await Gui.OpenAsync();

        Assert.Equal($"Firefox is installed: {Path.Combine(Env.Stubs, "firefox")}", window.Get<TextBlock>("FirefoxStatusText").Text);
        // Install is disabled because Env.Fresh put the firefox script on the PATH.
        Assert.False(window.Get<Button>("InstallFirefoxButton").IsEnabled);
        Assert.Equal(dataRoot, window.Get<TextBox>("SettingsDataRootBox").Text);
        Assert.Equal("lo", window.Get<TextBox>("SettingsVpnProviderBox").Text);
        // The combos show the loaded policies as their selected items.
        Assert.Equal("warn", (window.Get<ComboBox>("SettingsOsintBasePolicyCombo").SelectedItem as ComboBoxItem)?.Content);
        Assert.Equal("disabled", (window.Get<ComboBox>("SettingsPersonaPolicyCombo").SelectedItem as ComboBoxItem)?.Content);

        // A policy typed by hand that is not one of the three is refused before the CLI runs.
        var baseCombo = window.Get<ComboBox>("SettingsOsintBasePolicyCombo");
        // This differs from strict only in case and a trailing space, yet it is refused, so the
        // typed text is compared exactly.
        baseCombo.Text = "Strict ";
        window.Get<Button>("SaveSettingsButton").Press();
        Assert.Equal("Launch policy must be one of: strict, warn, disabled.", window.Get<TextBlock>("SaveSettingsResultText").Text);

        // Picking an item is what Save sends.
        baseCombo.SelectedIndex = 0;
        var other = Path.Combine(Env.Root, "data", "other-" + Guid.NewGuid().ToString("N")[..6]);
        Env.AddProfile(other, "PERSONA-09");
        // The padded path is saved trimmed, as the dataRoot check below shows.
        window.Get<TextBox>("SettingsDataRootBox").Text = "  " + other + " ";
        window.Get<Button>("SaveSettingsButton").Press();
        // The two rows are OSINT-BASE and PERSONA-09 from the newly chosen data root.
        await Gui.Until(() => window.Get<TextBlock>("SaveSettingsResultText").Text == "Saved." && window.Get<Button>("RefreshButton").IsEnabled
            && window.Get<DataGrid>("ProfilesGrid").ItemsSource!.Cast<object>().Count() == 2);

        var saved = JsonDocument.Parse(File.ReadAllText(Path.Combine(Env.Root, "Config", "settings.json"))).RootElement;
        Assert.Equal(other, saved.GetProperty("dataRoot").GetString());
        Assert.Equal("strict", saved.GetProperty("osintBaseLaunchPolicy").GetString());
        Assert.Equal("disabled", saved.GetProperty("personaLaunchPolicy").GetString());
        // The OSINT-BASE row takes the newly saved base policy.
        Assert.Equal("strict", window.Row("OSINT-BASE").Policy);
        Assert.Equal("Ready", window.Row("PERSONA-09").LaunchReadiness);
        window.Close();
    }
}
