using System.Diagnostics;
using System.Text.Json;
using OsintBrowserManager.App.Models;

namespace OsintBrowserManager.App.Services;

/// <summary>
/// The CLI asks before it does something that cannot be taken back; the message says what, and
/// the caller repeats the call with the confirming switch after a Yes.
/// </summary>
public class ConfirmationRequiredException : Exception
{
    public ConfirmationRequiredException(string message) : base(message) { }
}

/// <summary>
/// Thin wrapper round OSINT-Browser.ps1: every call runs the script once under pwsh and reads the one
/// JSON document that it prints. The GUI holds no profile logic of its own, so the CLI and the GUI
/// can never disagree.
/// </summary>
public class OsintCliService
{
    private const string ScriptName = "OSINT-Browser.ps1";

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>The folder that holds OSINT-Browser.ps1 and Config/.</summary>
    public string ManagerRoot { get; }

    /// <summary>
    /// Looks in the exe's folder and then each parent, which covers both the packaged layout (App/
    /// below the script) and a build output inside the source tree.
    /// </summary>
    public OsintCliService()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            if (File.Exists(Path.Combine(dir.FullName, ScriptName)))
            {
                ManagerRoot = dir.FullName;
                return;
            }
        }
        throw new FileNotFoundException(
            $"{ScriptName} was not found in {AppContext.BaseDirectory} or any folder above it.", ScriptName);
    }

    public async Task<(FirefoxEnvironment Firefox, VpnState Proton, List<ProfilePreflight> Profiles, OsintSettings Settings)> GetStatusAsync()
    {
        var status = await RunAsync<StatusDocument>("status");
        return (status.Firefox, status.Proton, status.Profiles, status.Settings);
    }

    public Task<AuditReport> GetAuditAsync() => RunAsync<AuditReport>("audit");

    public async Task<(ProfilePreflight Preflight, ProfileAudit Audit, PersonaRegistryRecord? Registry, FirefoxEnvironment Firefox)> GetProfileStatusAsync(string name)
    {
        var status = await RunAsync<ProfileStatusDocument>("profile-status", name);
        return (status.Preflight, status.Audit, status.Registry, status.Firefox);
    }

    public Task<OsintSettings> GetSettingsAsync() => RunAsync<OsintSettings>("settings");

    public Task<OsintSettings> SaveSettingsAsync(OsintSettings settings) =>
        RunAsync<OsintSettings>("save-settings", "-Json", JsonSerializer.Serialize(settings, JsonOptions));

    public Task<LaunchOutcome> LaunchProfileAsync(string name) => RunAsync<LaunchOutcome>("launch", name);

    public Task<InstallFirefoxOutcome> InstallFirefoxAsync() => RunAsync<InstallFirefoxOutcome>("install-firefox");

    public Task<NewPersonaResult> NewPersonaAsync(string name, string purpose, string notes, bool confirmEphemeral)
    {
        var args = new List<string> { "new-persona", name, "-Purpose", purpose, "-Notes", notes };
        if (confirmEphemeral) args.Add("-ConfirmEphemeral");
        return RunAsync<NewPersonaResult>(args.ToArray());
    }

    public Task<NewPersonaResult> EditPersonaAsync(string name, string purpose, string coverStory, string status,
        string services, string email, string socialAccounts, string notes) =>
        RunAsync<NewPersonaResult>("edit-persona", name, "-Purpose", purpose, "-CoverStory", coverStory,
            "-Status", status, "-Services", services, "-Email", email, "-SocialAccounts", socialAccounts, "-Notes", notes);

    public Task<BackupResult> BackupAsync() => RunAsync<BackupResult>("backup");

    public Task<RepairPlan> GetRepairPlanAsync() => RunAsync<RepairPlan>("repair-plan");

    public Task<RepairResult> RepairAsync() => RunAsync<RepairResult>("repair");

    public Task<ExportResult> ExportProfilesAsync(string path) => RunAsync<ExportResult>("export", path);

    public Task<ImportResult> ImportProfilesAsync(string path) => RunAsync<ImportResult>("import", path);

    public Task<SetupResult> SetupThisComputerAsync(bool closeFirefox, string? manifest)
    {
        var args = new List<string> { "setup" };
        if (closeFirefox) args.Add("-CloseFirefox");
        if (manifest is not null) args.AddRange(new[] { "-Manifest", manifest });
        return RunAsync<SetupResult>(args.ToArray());
    }

    public Task<PackageResult> CreatePackageAsync(string path) => RunAsync<PackageResult>("package", path);

    public Task<InfraReconResult> InfraReconAsync(string domain) => RunAsync<InfraReconResult>("recon", domain);

    /// <summary>
    /// ArgumentList hands each argument over as it is, so names and notes with spaces or quotes need
    /// no quoting here. A non-zero exit carries {"error","code"} on stdout.
    /// </summary>
    private async Task<T> RunAsync<T>(params string[] args)
    {
        var psi = new ProcessStartInfo("pwsh")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = ManagerRoot,
        };
        foreach (var arg in new[] { "-NoProfile", "-NonInteractive", "-File", Path.Combine(ManagerRoot, ScriptName) }.Concat(args))
            psi.ArgumentList.Add(arg);

        using var process = Process.Start(psi)
            ?? throw new InvalidOperationException("PowerShell (pwsh) could not be started.");
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        var text = (await stdout).Trim();

        if (process.ExitCode != 0)
        {
            CliError? error = null;
            try { error = JsonSerializer.Deserialize<CliError>(text, JsonOptions); }
            catch (JsonException) { }
            var message = error?.Error ?? $"OSINT-Browser.ps1 {args[0]} failed (exit code {process.ExitCode}). {(await stderr).Trim()}";
            if (error?.Code == "CONFIRMATION_REQUIRED") throw new ConfirmationRequiredException(message);
            throw new InvalidOperationException(message);
        }
        return JsonSerializer.Deserialize<T>(text, JsonOptions)
            ?? throw new InvalidOperationException($"OSINT-Browser.ps1 {args[0]} printed no result.");
    }

    private sealed class CliError
    {
        public string? Error { get; set; }
        public string? Code { get; set; }
    }

    private sealed class StatusDocument
    {
        public FirefoxEnvironment Firefox { get; set; } = new();
        public VpnState Proton { get; set; } = new();
        public List<ProfilePreflight> Profiles { get; set; } = new();
        public OsintSettings Settings { get; set; } = new();
    }

    private sealed class ProfileStatusDocument
    {
        public ProfilePreflight Preflight { get; set; } = new();
        public ProfileAudit Audit { get; set; } = new();
        public PersonaRegistryRecord? Registry { get; set; }
        public FirefoxEnvironment Firefox { get; set; } = new();
    }
}
