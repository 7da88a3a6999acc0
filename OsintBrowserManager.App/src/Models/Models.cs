/*
 * Plain data classes that System.Text.Json fills from the CLI's output, with OsintSettings also
 * serialized back for save-settings. Initializers keep strings and lists non-null when a key is
 * missing, because the deserializer leaves an absent property at its initial value. The larger
 * results are built from the smaller ones: InfraReconResult gathers DNS, RDAP, certificate
 * transparency, per-subdomain resolution, IP ownership and Shodan lookups. StatusDocument and
 * ProfileStatusDocument in OsintCliService bundle several of these classes into one reply.
 */
namespace OsintBrowserManager.App.Models;

// What OSINT-Browser.ps1 prints as JSON, read case-insensitively by OsintCliService. Each type holds
// only the members that the GUI reads.

public class OsintSettings
{
    public string DataRoot { get; set; } = "";
    public string VpnProvider { get; set; } = "";
    /// <summary>
    /// Both policies fall back to "strict" when the key is absent. The tests show "strict", "warn"
    /// and "disabled" being accepted, and "lenient" being refused by save-settings.
    /// </summary>
    public string OsintBaseLaunchPolicy { get; set; } = "strict";
    public string PersonaLaunchPolicy { get; set; } = "strict";
    public bool CreateDesktopShortcuts { get; set; }
    /// <summary>
    /// After a settings round trip the tests read this back as "osint-".
    /// </summary>
    public string ManagedProfilePrefix { get; set; } = "";
    public string Theme { get; set; } = "";
}

public class FirefoxEnvironment
{
    public bool ExecutableFound { get; set; }
    /// <summary>
    /// The dashboard prints this path after "Firefox: " in its status line.
    /// </summary>
    public string? ExecutablePath { get; set; }
}

/// <summary>The VPN state as read from the machine's network interfaces.</summary>
public class VpnState
{
    public bool Connected { get; set; }
    public string? Interface { get; set; }
    /// <summary>
    /// NetworkStateWatcher compares this text, together with Connected and Interface, against the
    /// last state it saw; any difference raises a change. An example is "no-such-vpn not
    /// connected".
    /// </summary>
    public string Assessment { get; set; } = "";
}

public class CheckItem
{
    public string Check { get; set; } = "";
    /// <summary>
    /// The tests see "PASS", "WARN" and "FAIL". The dashboard shows these as a glyph and a colour.
    /// </summary>
    public string Status { get; set; } = "";
    public string? Detail { get; set; }
}

public class ProfilePreflight
{
    public string Profile { get; set; } = "";
    public string Policy { get; set; } = "";
    public bool CanLaunch { get; set; }
    /// <summary>
    /// Holds the text of the refusal when CanLaunch is false, for example "no-such-vpn not
    /// connected (policy: strict)".
    /// </summary>
    public string? BlockReason { get; set; }
    public VpnState? Proton { get; set; }
    /// <summary>
    /// The tests find a "VPN" entry here under the "warn" and "strict" policies, and none when the
    /// policy is "disabled".
    /// </summary>
    public List<CheckItem> Checks { get; set; } = new();
}

public class ProfileAudit
{
    public List<CheckItem> Checks { get; set; } = new();
}

public class AuditReport
{
    public FirefoxEnvironment Firefox { get; set; } = new();
}

public class PersonaRegistryRecord
{
    public string Purpose { get; set; } = "";
    public string CoverStory { get; set; } = "";
    public string Status { get; set; } = "";
    public string Services { get; set; } = "";
    public string Email { get; set; } = "";
    public string SocialAccounts { get; set; } = "";
    public string Notes { get; set; } = "";
}

public class LaunchOutcome
{
    public bool Launched { get; set; }
    public string? Reason { get; set; }
    /// <summary>
    /// Nullable, so an outcome where Launched is false can carry no process.
    /// </summary>
    public int? ProcessId { get; set; }
}

public class InstallFirefoxOutcome
{
    public bool AlreadyPresent { get; set; }
    public bool Installed { get; set; }
    public string? FirefoxPath { get; set; }
    /// <summary>
    /// Output holds the installer's lines, and ExitCode its result.
    /// </summary>
    public int ExitCode { get; set; }
    public List<string> Output { get; set; } = new();
}

public class NewPersonaResult
{
    public string Name { get; set; } = "";
}

public class BackupResult
{
    public string Destination { get; set; } = "";
    public List<string> Files { get; set; } = new();
}

public class RepairPlan
{
    public List<string> ProfilesAffected { get; set; } = new();
    /// <summary>
    /// Lets the caller warn before a repair that closes Firefox.
    /// </summary>
    public bool WillCloseFirefox { get; set; }
}

public class RepairItem
{
    public bool Repaired { get; set; }
}

public class RepairResult
{
    public string BackupLocation { get; set; } = "";
    public List<RepairItem> Results { get; set; } = new();
}

public class ExportResult
{
    public string OutputPath { get; set; } = "";
    public int ProfileCount { get; set; }
    public string IntegrityFilePath { get; set; } = "";
}

public class ImportItem
{
    public string Name { get; set; } = "";
    public bool Imported { get; set; }
    /// <summary>
    /// A code that a program can test, next to the readable Reason.
    /// </summary>
    public string? Code { get; set; }
    public string? Reason { get; set; }
}

public class ImportResult
{
    public List<ImportItem> Results { get; set; } = new();
}

public class SetupStep
{
    public string Step { get; set; } = "";
    public string Status { get; set; } = "";
    public string? Detail { get; set; }
}

public class SetupProfile
{
    public string Name { get; set; } = "";
    public bool Ready { get; set; }
    public string Action { get; set; } = "";
    public string? Detail { get; set; }
}

public class SetupResult
{
    public bool Success { get; set; }
    public List<SetupStep> Steps { get; set; } = new();
    public List<SetupProfile> Profiles { get; set; } = new();
}

public class PackageResult
{
    public string OutputPath { get; set; } = "";
    public int ProfileCount { get; set; }
    public List<string> Profiles { get; set; } = new();
    public bool GuiIncluded { get; set; }
    public List<string> Warnings { get; set; } = new();
}

public class DnsLookup
{
    /// <summary>
    /// Maps each record type to its values. A failed lookup adds a message to Errors instead.
    /// </summary>
    public Dictionary<string, List<string>> Records { get; set; } = new();
    public List<string> Errors { get; set; } = new();
}

public class RdapEvent
{
    public string Action { get; set; } = "";
    public string Date { get; set; } = "";
}

public class RdapInfo
{
    /// <summary>
    /// Here and in the lookup types below, Available false comes with a Reason in place of data.
    /// </summary>
    public bool Available { get; set; }
    public string? Provider { get; set; }
    public string? Reason { get; set; }
    public List<RdapEvent> Events { get; set; } = new();
    public List<string> Nameservers { get; set; } = new();
    public List<string> Status { get; set; } = new();
}

public class CertificateTransparencyInfo
{
    public bool Available { get; set; }
    public string? Reason { get; set; }
    public int CertificateCount { get; set; }
    public List<string> Subdomains { get; set; } = new();
}

public class SubdomainResolution
{
    public string Hostname { get; set; } = "";
    public List<string> IPs { get; set; } = new();
    public List<string> Errors { get; set; } = new();
}

public class IpOwnership
{
    public string IpAddress { get; set; } = "";
    public bool Available { get; set; }
    public string? Reason { get; set; }
    public string? Name { get; set; }
    public string? Country { get; set; }
    public string? StartAddress { get; set; }
    public string? EndAddress { get; set; }
}

public class ShodanService
{
    public int Port { get; set; }
    public string Transport { get; set; } = "";
    public string? Product { get; set; }
    public string? Version { get; set; }
}

public class ShodanLookup
{
    public string IpAddress { get; set; } = "";
    public bool Available { get; set; }
    public string? Reason { get; set; }
    public List<int> Ports { get; set; } = new();
    public string? Organization { get; set; }
    public List<ShodanService> Services { get; set; } = new();
}

public class InfraReconResult
{
    public string Domain { get; set; } = "";
    public DnsLookup Dns { get; set; } = new();
    public RdapInfo Rdap { get; set; } = new();
    public CertificateTransparencyInfo CertificateTransparency { get; set; } = new();
    public int SubdomainsResolvedCount { get; set; }
    /// <summary>
    /// Counts the subdomains that were not resolved, next to those in SubdomainResolution.
    /// </summary>
    public int SubdomainsSkippedCount { get; set; }
    public List<SubdomainResolution> SubdomainResolution { get; set; } = new();
    public List<IpOwnership> IpOwnership { get; set; } = new();
    /// <summary>
    /// Tells whether Shodan was set up for this run.
    /// </summary>
    public bool ShodanConfigured { get; set; }
    public List<ShodanLookup> ShodanLookups { get; set; } = new();
}
