using System.ComponentModel;
using System.Runtime.CompilerServices;
using OsintBrowserManager.App.Models;

namespace OsintBrowserManager.App.ViewModels;

// Row ViewModel for the Dashboard tab's checks list. Carries a
// status-first presentation (glyph + colour driven off check.Status)
// plus a joined "check: detail" line for the GUI's Details panel.
public class CheckRowViewModel
{
    public string StatusGlyph { get; }
    public string StatusColorHex { get; }
    public string Line { get; }

    /// <summary>
    /// Status matching is exact and case-sensitive. Any other value, null included, shows a grey
    /// "?".
    /// </summary>
    public CheckRowViewModel(CheckItem check)
    {
        (StatusGlyph, StatusColorHex) = check.Status switch
        {
            "PASS" => ("✓", "#3FB950"),
            "WARN" => ("!", "#D29922"),
            "FAIL" => ("✕", "#F85149"),
            _ => ("?", "#808080"),
        };
        // A null or empty detail leaves just the check name, with no trailing colon.
        Line = string.IsNullOrEmpty(check.Detail)
            ? check.Check
            : $"{check.Check}: {check.Detail}";
    }
}

// Row ViewModel for the Dashboard tab's DataGrid. Holds the
// last compliance run's result on the row itself rather than in a
// separate Dictionary keyed by name.
public class ProfileRowViewModel : INotifyPropertyChanged
{
    public string Name { get; init; } = "";
    public string Type { get; init; } = "";
    public string Policy { get; init; } = "";

    /// <summary>
    /// Any Type other than exactly "base" counts as a persona, including the default empty string.
    /// </summary>
    public bool IsPersona => Type != "base";

    private string _launchReadiness = "";
    public string LaunchReadiness
    {
        get => _launchReadiness;
        set => SetField(ref _launchReadiness, value);
    }

    private string _vpnAssessment = "";
    public string VpnAssessment
    {
        get => _vpnAssessment;
        set => SetField(ref _vpnAssessment, value);
    }

    private string _hardenedState = "Not checked yet";
    public string HardenedState
    {
        get => _hardenedState;
        set => SetField(ref _hardenedState, value);
    }

    private bool _canLaunch;
    public bool CanLaunch
    {
        get => _canLaunch;
        set => SetField(ref _canLaunch, value);
    }

    /// <summary>
    /// These two raise no PropertyChanged, so the grid does not refresh when only they are
    /// replaced.
    /// </summary>
    public ProfileAudit? LastAudit { get; set; }
    public ProfilePreflight? LastPreflight { get; set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void SetField<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Setting an unchanged value raises no event. Strings compare by content.
        if (Equals(field, value)) return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
