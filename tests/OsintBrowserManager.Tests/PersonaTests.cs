/*
 * Exercises persona creation and editing, both through the main window's New Persona and Edit
 * dialogs and directly through OsintCliService. CreateAsync opens the New Persona dialog, fills in
 * the name and notes, and presses Create, leaving any error or follow-up box to the caller. The
 * tests cover the name rule, the copied user.js, the registry.json record, and the desktop
 * shortcut written under a redirected HOME. They also cover the duplicate refusal, the extra
 * confirmation for a temp data root, and edits that persist.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using OsintBrowserManager.App;
using OsintBrowserManager.App.Services;

namespace OsintBrowserManager.Tests;

public class PersonaTests
{
    /// <summary>
    /// Buttons are matched by caption through the visual tree; Single throws if no button, or more
    /// than one, carries that caption.
    /// </summary>
    private static Button ButtonOf(Window dialog, string content) =>
        dialog.GetVisualDescendants().OfType<Button>().Single(b => (string?)b.Content == content);

    private static async Task<NewPersonaDialog> CreateAsync(MainWindow window, string name)
    {
        window.Get<Button>("NewPersonaButton").Press();
        var dialog = await window.OwnedAsync<NewPersonaDialog>();
        dialog.Get<TextBox>("NameBox").Text = name;
        // The notes are padded with spaces so the registry check below can show they are stored
        // trimmed.
        dialog.Get<TextBox>("NotesBox").Text = " met at conference ";
        ButtonOf(dialog, "Create").Press();
        return dialog;
    }

    [AvaloniaFact]
    public async Task NewPersona_RefusesAnUnsafeName_CreatesProfileRecordAndShortcut_RefusesADuplicate()
    {
        var dataRoot = Env.Fresh();
        // Shortcuts are switched on only here, so the .desktop file is expected in this test
        // alone.
        Env.WriteSettings(dataRoot, shortcuts: true);
        var home = Directory.CreateDirectory(Path.Combine(dataRoot, "home")).FullName;
        var realHome = Environment.GetEnvironmentVariable("HOME");
        // HOME is process-wide, so it is pointed at a folder inside the data root and restored in
        // finally.
        Environment.SetEnvironmentVariable("HOME", home);
        try
        {
            var window = await Gui.OpenAsync();
            // The space in the name breaks the name rule, so the dialog stays open with an error
            // and is reused below.
            var dialog = await CreateAsync(window, "my persona");
            Assert.Equal("Name must be letters, digits, hyphen, or underscore only.", dialog.Get<TextBlock>("ErrorText").Text);
            dialog.Get<TextBox>("NameBox").Text = "PERSONA-07";
            ButtonOf(dialog, "Create").Press();

            Assert.StartsWith("Persona 'PERSONA-07' created.", await window.AnswerAsync("New Persona"));
            // The grid also lists an OSINT-BASE row without any folder for it, so a count of two
            // means the new persona appeared.
            await Gui.Until(() => window.Get<DataGrid>("ProfilesGrid").ItemsSource!.Cast<object>().Count() == 2);
            Assert.Equal(File.ReadAllText(Path.Combine(Env.Root, "Config", "user.js")), File.ReadAllText(Path.Combine(dataRoot, "PERSONA-07", "user.js")));
            // Env.Fresh writes no registry.json, so the new record is the only element, at index
            // 0.
            var record = JsonDocument.Parse(File.ReadAllText(Path.Combine(dataRoot, "registry.json"))).RootElement[0];
            Assert.Equal(("PERSONA-07", "Unassigned", "met at conference", "INACTIVE"), (record.GetProperty("name").GetString(),
                record.GetProperty("purpose").GetString(), record.GetProperty("notes").GetString(), record.GetProperty("status").GetString()));
            Assert.Contains($"-profile \"{Path.Combine(dataRoot, "PERSONA-07")}\" -no-remote",
                File.ReadAllText(Path.Combine(home, "Desktop", "osint-PERSONA-07.desktop")));

            await CreateAsync(window, "PERSONA-07");
            // This second attempt passes the dialog's check and is refused by the CLI, whose
            // message names the data root.
            Assert.Equal($"A profile named 'PERSONA-07' already exists in {dataRoot}.", await window.AnswerAsync("New Persona"));
            window.Close();
        }
        finally { Environment.SetEnvironmentVariable("HOME", realHome); }
    }

    [AvaloniaFact]
    public async Task NewPersona_InATempDataRoot_AsksFirst_NoCreatesNothing_YesCreates()
    {
        // Env.Fresh sets the PATH, but its data root is replaced at once by the temp folder
        // written into the settings below.
        Env.Fresh();
        // The CLI treats a data root inside the temp folder as ephemeral, so creating a persona
        // there asks first.
        var temp = Directory.CreateTempSubdirectory("osint-").FullName;
        Env.WriteSettings(temp);
        var window = await Gui.OpenAsync();

        await CreateAsync(window, "PERSONA-08");
        Assert.Contains("ephemeral", await window.AnswerAsync("New Persona", "NoButton"));
        // The declined flow must end before the test checks that no folder was made.
        await Gui.Until(() => window.Get<Button>("NewPersonaButton").IsEnabled);
        Assert.False(Directory.Exists(Path.Combine(temp, "PERSONA-08")));

        await CreateAsync(window, "PERSONA-08");
        // Yes only gets past the ephemeral warning; the success box that follows is a separate
        // message.
        await window.AnswerAsync("New Persona", "YesButton");
        Assert.StartsWith("Persona 'PERSONA-08' created.", await window.AnswerAsync("New Persona"));
        Assert.True(File.Exists(Path.Combine(temp, "PERSONA-08", "user.js")));
        window.Close();
    }

    [AvaloniaFact]
    public async Task EditPersona_PrefillsFromTheRegistry_RefusesEmptyStatus_SavesAndReopensWithSavedValues()
    {
        var dataRoot = Env.Fresh();
        Env.AddProfile(dataRoot, "PERSONA-04");
        var window = await Gui.OpenAsync();
        // Edit needs a registry record, and OSINT-BASE has none here, so its button is disabled.
        Assert.False((await window.RowButtonAsync("OSINT-BASE", "Edit")).IsEnabled);

        (await window.RowButtonAsync("PERSONA-04", "Edit")).Press();
        var dialog = await window.OwnedAsync<EditPersonaDialog>();
        // These values come from the record AddProfile wrote.
        Assert.Equal(("Research", "INACTIVE"), (dialog.Get<TextBox>("PurposeBox").Text, dialog.Get<ComboBox>("StatusCombo").Text));
        // A status made only of whitespace counts as empty, so Save shows an error and keeps the
        // dialog open.
        dialog.Get<ComboBox>("StatusCombo").Text = " ";
        ButtonOf(dialog, "Save").Press();
        Assert.Equal("Status cannot be empty.", dialog.Get<TextBlock>("ErrorText").Text);
        dialog.Get<ComboBox>("StatusCombo").Text = "ACTIVE";
        dialog.Get<TextBox>("CoverStoryBox").Text = "Jo Doe, 34, Leeds";
        dialog.Get<TextBox>("EmailBox").Text = "jo@example.org";
        ButtonOf(dialog, "Save").Press();
        Assert.Equal("'PERSONA-04' updated.", await window.AnswerAsync("Edit Persona"));

        (await window.RowButtonAsync("PERSONA-04", "Edit")).Press();
        dialog = await window.OwnedAsync<EditPersonaDialog>();
        // Reopening reads from the registry again, so matching values prove the save persisted;
        // purpose was never edited and keeps its old value.
        Assert.Equal(("ACTIVE", "Jo Doe, 34, Leeds", "jo@example.org", "Research"), (dialog.Get<ComboBox>("StatusCombo").Text,
            dialog.Get<TextBox>("CoverStoryBox").Text, dialog.Get<TextBox>("EmailBox").Text, dialog.Get<TextBox>("PurposeBox").Text));
        dialog.Close();
        window.Close();
    }

    [Fact]
    public async Task PersonaRules_ExistingFolderIsADuplicate_EditNeedsARegistryRecord()
    {
        var dataRoot = Env.Fresh();
        // A bare folder with no registry record is enough for the name to count as taken.
        Directory.CreateDirectory(Path.Combine(dataRoot, "PERSONA-05"));
        var cli = new OsintCliService();

        var duplicate = await Assert.ThrowsAsync<InvalidOperationException>(() => cli.NewPersonaAsync("PERSONA-05", "x", "", false));
        Assert.Contains("already exists", duplicate.Message);
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => cli.EditPersonaAsync("PERSONA-05", "", "", "ACTIVE", "", "", "", ""));
        Assert.Equal($"No registry record for 'PERSONA-05' in {dataRoot}.", missing.Message);
        // Neither refusal wrote a registry file.
        Assert.False(File.Exists(Path.Combine(dataRoot, "registry.json")));
    }
}
