using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace OsintBrowserManager.App;

/// <summary>
/// Modal dialog for creating a brand-new (virgin) Firefox persona.
///
/// Collects only friendly metadata (name, purpose, notes) and returns nothing until the operator
/// confirms. The caller is responsible for actually provisioning the empty profile; this dialog
/// deliberately exposes no profile path or template choice -- a new persona is always empty.
/// </summary>
public partial class NewPersonaDialog : OsintBrowserManager.App.Controls.ChromelessWindow
{
    /// <summary>
    /// Anchored and ASCII-only, so spaces, dots and slashes fail: "PERSONA-04" passes, "my persona"
    /// does not.
    /// </summary>
    private static readonly Regex SafeName = new("^[A-Za-z0-9_-]+$");
    private bool _created;

    public string PersonaName { get; private set; } = "";
    public string Purpose { get; private set; } = "";
    public string Notes { get; private set; } = "";

    public NewPersonaDialog()
    {
        InitializeComponent();
        AttachTitleBarDrag(this.FindControl<Grid>("TitleBarRow"));
    }

    /// <summary>
    /// Show this window modally over <paramref name="owner"/> and await its outcome: true only if
    /// the operator clicked Create with a valid (non-empty, safe) name. The owner is disabled for
    /// the duration of the dialog and reactivated when it closes.
    /// </summary>
    public Task<bool> ShowAsync(Window owner)
    {
        var tcs = new TaskCompletionSource<bool>();
        Owner = owner;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Modality is emulated by disabling the owner and using Show(), so the Closed handler must
        // re-enable it on every exit path.
        owner.IsEnabled = false;
        Closed += (_, _) =>
        {
            owner.IsEnabled = true;
            owner.Activate();
            // Reads _created at close time, so the title-bar ✕, Cancel and window close all yield
            // false.
            tcs.TrySetResult(_created);
        };
        Show();
        return tcs.Task;
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e) => Close();

    private void Create_Click(object? sender, RoutedEventArgs e)
    {
        // Trimmed before matching, so surrounding whitespace is accepted and dropped.
        var name = NameBox.Text?.Trim() ?? "";
        if (string.IsNullOrEmpty(name) || !SafeName.IsMatch(name))
        {
            ErrorText.Text = "Name must be letters, digits, hyphen, or underscore only.";
            return;
        }
        PersonaName = name;
        // A blank or whitespace-only purpose falls back to "Unassigned".
        Purpose = string.IsNullOrWhiteSpace(PurposeBox.Text) ? "Unassigned" : PurposeBox.Text.Trim();
        Notes = NotesBox.Text?.Trim() ?? "";
        // Must be set before Close(), because Close raises Closed, which completes the task with
        // this flag.
        _created = true;
        Close();
    }
}
