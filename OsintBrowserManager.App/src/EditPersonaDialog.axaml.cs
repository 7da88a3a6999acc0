/*
 * Edits one persona registry record in a modal-style window. The constructor fills the inputs from
 * the current record, and ShowAsync disables the owner and returns a task that completes with the
 * saved flag when the window closes. Save_Click checks the status, copies the trimmed inputs into
 * the public properties and closes the window.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using OsintBrowserManager.App.Controls;
using OsintBrowserManager.App.Models;

namespace OsintBrowserManager.App;

public partial class EditPersonaDialog : ChromelessWindow
{
    /// <summary>
    /// Becomes true only after Save passes its check, so Cancel or any other close yields false.
    /// </summary>
    private bool _saved;

    public string Purpose { get; private set; } = "";
    public string CoverStory { get; private set; } = "";
    public string PersonaStatus { get; private set; } = "";
    public string Services { get; private set; } = "";
    public string Email { get; private set; } = "";
    public string SocialAccounts { get; private set; } = "";
    public string Notes { get; private set; } = "";

    public EditPersonaDialog(string personaName, PersonaRegistryRecord current)
    {
        InitializeComponent();
        AttachTitleBarDrag(TitleBarRow);
        TitleText.Text = $"Edit {personaName}";
        PurposeBox.Text = current.Purpose;
        CoverStoryBox.Text = current.CoverStory;
        StatusCombo.Text = current.Status;
        ServicesBox.Text = current.Services;
        EmailBox.Text = current.Email;
        SocialAccountsBox.Text = current.SocialAccounts;
        NotesBox.Text = current.Notes;
    }

    public Task<bool> ShowAsync(Window owner)
    {
        var tcs = new TaskCompletionSource<bool>();
        Owner = owner;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Show is non-modal, so disabling the owner blocks it until the Closed handler re-enables
        // it.
        owner.IsEnabled = false;
        Closed += (_, _) =>
        {
            owner.IsEnabled = true;
            owner.Activate();
            tcs.TrySetResult(_saved);
        };
        Show();
        return tcs.Task;
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e) => Close();

    private void Save_Click(object? sender, RoutedEventArgs e)
    {
        // Only a blank or whitespace-only status is rejected; the window stays open and shows the
        // error.
        if (string.IsNullOrWhiteSpace(StatusCombo.Text))
        {
            ErrorText.Text = "Status cannot be empty.";
            return;
        }

        // A null input becomes an empty string, so every property is non-null after a save.
        Purpose = PurposeBox.Text?.Trim() ?? "";
        CoverStory = CoverStoryBox.Text?.Trim() ?? "";
        PersonaStatus = StatusCombo.Text.Trim();
        Services = ServicesBox.Text?.Trim() ?? "";
        Email = EmailBox.Text?.Trim() ?? "";
        SocialAccounts = SocialAccountsBox.Text?.Trim() ?? "";
        Notes = NotesBox.Text?.Trim() ?? "";
        _saved = true;
        Close();
    }
}
