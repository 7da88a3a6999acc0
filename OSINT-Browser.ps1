#requires -Version 7.0
<#
.SYNOPSIS
    OSINT Browser Manager command-line tool: keeps hardened Firefox profiles (OSINT-BASE and the
    personas) apart, checks them before launch against the VPN policy, and moves them between machines.
.DESCRIPTION
    OSINT-Browser.ps1 <command> [target] [-options]
    Every call prints one JSON object on stdout. A failure prints {"error": "...", "code": "..."} and
    exits 1; code CONFIRMATION_REQUIRED means the call may be repeated with the confirming switch.
    Commands: status, audit, profile-status NAME, settings, save-settings -Json JSON, launch NAME,
    install-firefox, new-persona NAME, edit-persona NAME, backup, repair-plan, repair, export PATH,
    import PATH, setup [-CloseFirefox] [-Manifest PATH], package PATH, recon DOMAIN.
#>
param(
    [Parameter(Position = 0)][string]$Command = 'status',
    [Parameter(Position = 1)][string]$Target = '',
    [string]$Json = '',
    [string]$Purpose = 'Unassigned',
    [string]$CoverStory = '',
    [string]$Status = 'INACTIVE',
    [string]$Services = '',
    [string]$Email = '',
    [string]$SocialAccounts = '',
    [string]$Notes = '',
    [string]$Manifest = '',
    [switch]$ConfirmEphemeral,
    [switch]$CloseFirefox
)

$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'
[Console]::OutputEncoding = [Text.UTF8Encoding]::new($false)

$ConfigDir = Join-Path $PSScriptRoot 'Config'
$BaseProfile = 'OSINT-BASE'
$Policies = @('strict', 'warn', 'disabled')
$SettingKeys = @('dataRoot', 'vpnProvider', 'osintBaseLaunchPolicy', 'personaLaunchPolicy',
    'createDesktopShortcuts', 'managedProfilePrefix', 'theme')

# Carries the machine-readable code of an expected failure to the JSON error.
class CliError : System.Exception {
    [string]$Code
    CliError([string]$code, [string]$message) : base($message) { $this.Code = $code }
}

function Fail([string]$Code, [string]$Message) { throw [CliError]::new($Code, $Message) }

function Read-Json([string]$Path) { [IO.File]::ReadAllText($Path) | ConvertFrom-Json -AsHashtable }

function Write-Json([string]$Path, $Value) {
    $null = New-Item -ItemType Directory -Force -Path (Split-Path -Parent $Path)
    [IO.File]::WriteAllText($Path, (ConvertTo-Json -InputObject $Value -Depth 12))
}

function New-Check([string]$Check, [string]$Status, [string]$Detail) {
    [ordered]@{ check = $Check; status = $Status; detail = $Detail }
}

function New-Step([string]$Step, [string]$Status, [string]$Detail) {
    [ordered]@{ step = $Step; status = $Status; detail = $Detail }
}

# ---- settings, profiles, registry ----

function Get-Settings { Read-Json (Join-Path $ConfigDir 'settings.json') }

# "~" is the user's home; a relative data root lies beside this script.
function Get-DataRoot {
    $root = [string]$Settings.dataRoot
    if (-not $root) { Fail 'INVALID_SETTING' 'The data root (dataRoot) is not set in Config/settings.json.' }
    if ($root.StartsWith('~')) { $root = [Environment]::GetFolderPath('UserProfile') + $root.Substring(1) }
    [IO.Path]::GetFullPath($root, $PSScriptRoot)
}

function Read-Registry {
    $path = Join-Path $DataRoot 'registry.json'
    if (Test-Path -LiteralPath $path) { Read-Json $path }
}

function Write-Registry($Records) { Write-Json (Join-Path $DataRoot 'registry.json') @($Records) }

# OSINT-BASE first, then the registry's personas; each profile lives in <dataRoot>/<name>.
function Get-Profiles {
    $list = @([ordered]@{ name = $BaseProfile; type = 'base'; policy = $Settings.osintBaseLaunchPolicy
            dir = Join-Path $DataRoot $BaseProfile; record = $null })
    foreach ($record in Read-Registry) {
        $list += [ordered]@{ name = $record.name; type = 'persona'; policy = $Settings.personaLaunchPolicy
            dir = Join-Path $DataRoot $record.name; record = $record }
    }
    $list
}

function Get-Profile([string]$Name) {
    $found = (Get-Profiles) | Where-Object { $_.name -eq $Name }
    if (-not $found) { Fail 'NOT_FOUND' "No profile named '$Name' in $DataRoot." }
    $found
}

# Names become folder names, so only letters, digits, hyphen and underscore pass.
function Assert-ProfileName([string]$Name) {
    if ($Name -notmatch '^[A-Za-z0-9_-]+$') {
        Fail 'INVALID_NAME' "'$Name' is not a valid profile name (letters, digits, hyphen, underscore only)."
    }
}

# ---- Firefox ----

function Find-Firefox {
    $names = if ($IsWindows) { @('firefox.exe') } else { @('firefox', 'firefox-esr') }
    $dirs = @($env:PATH -split [IO.Path]::PathSeparator | Where-Object { $_ })
    if ($IsWindows) {
        $dirs += @($env:ProgramFiles, ${env:ProgramFiles(x86)}, $env:LOCALAPPDATA) | Where-Object { $_ } |
            ForEach-Object { Join-Path $_ 'Mozilla Firefox' }
    }
    foreach ($dir in $dirs) {
        foreach ($name in $names) {
            $path = Join-Path $dir $name
            if (Test-Path -LiteralPath $path -PathType Leaf) { return $path }
        }
    }
    $null
}

function Get-FirefoxEnvironment { [ordered]@{ executableFound = [bool]$Firefox; executablePath = $Firefox } }

function Get-FirefoxProcesses { @(Get-Process -Name 'firefox', 'firefox-esr' -ErrorAction SilentlyContinue) }

function Stop-Firefox {
    $running = Get-FirefoxProcesses
    $running | Stop-Process -Force -ErrorAction SilentlyContinue
    $running | Wait-Process -Timeout 15 -ErrorAction SilentlyContinue
}

# Firefox's own -CreateProfile makes the profile fresh and empty; the canonical user.js then
# hardens it before its first start.
function New-ManagedProfile([string]$Name) {
    if (-not $Firefox) { Fail 'FIREFOX_NOT_FOUND' 'Firefox was not found on this machine; install it first.' }
    $dir = Join-Path $DataRoot $Name
    $null = New-Item -ItemType Directory -Force -Path $DataRoot
    $output = & $Firefox -CreateProfile "$($Settings.managedProfilePrefix)$Name $dir" 2>&1
    if ($LASTEXITCODE -ne 0 -or -not (Test-Path -LiteralPath $dir -PathType Container)) {
        Fail 'CREATE_FAILED' "Firefox could not create the profile '$Name' (exit code $LASTEXITCODE): $output"
    }
    Copy-Item -LiteralPath (Join-Path $ConfigDir 'user.js') -Destination (Join-Path $dir 'user.js') -Force
    if ($Settings.createDesktopShortcuts) { New-DesktopShortcut $Name $dir }
}

function New-DesktopShortcut([string]$Name, [string]$Dir) {
    $desktop = [Environment]::GetFolderPath('Desktop', 'DoNotVerify')
    $null = New-Item -ItemType Directory -Force -Path $desktop
    $label = "$($Settings.managedProfilePrefix)$Name"
    if ($IsWindows) {
        $link = (New-Object -ComObject WScript.Shell).CreateShortcut((Join-Path $desktop "$label.lnk"))
        $link.TargetPath = $Firefox
        $link.Arguments = "-profile `"$Dir`" -no-remote"
        $link.Save()
    }
    else {
        $path = Join-Path $desktop "$label.desktop"
        [IO.File]::WriteAllText($path, "[Desktop Entry]`nType=Application`nName=Firefox ($label)`n" +
            "Exec=`"$Firefox`" -profile `"$Dir`" -no-remote`nTerminal=false`n")
        if (Get-Command chmod -ErrorAction SilentlyContinue) { chmod +x $path }
    }
}

function Invoke-InstallFirefox {
    if ($Firefox) { return [ordered]@{ alreadyPresent = $true; installed = $false; firefoxPath = $Firefox; exitCode = 0; output = @() } }
    if (-not (Get-Command winget -CommandType Application -ErrorAction SilentlyContinue)) {
        Fail 'WINGET_NOT_FOUND' 'winget (Windows Package Manager) was not found, so Firefox cannot be installed from here.'
    }
    $output = @(winget install --id Mozilla.Firefox -e --silent --accept-package-agreements --accept-source-agreements 2>&1 |
            ForEach-Object { "$_" } | Where-Object { $_.Trim() })
    $exitCode = $LASTEXITCODE
    $script:Firefox = Find-Firefox
    [ordered]@{ alreadyPresent = $false; installed = [bool]$Firefox; firefoxPath = $Firefox; exitCode = $exitCode; output = $output }
}

# ---- VPN, preflight, audit ----

# Connected when an interface that is up carries the provider's name in its name or description.
function Get-VpnState {
    $provider = [string]$Settings.vpnProvider
    $nic = $null
    if ($provider) {
        $nic = [Net.NetworkInformation.NetworkInterface]::GetAllNetworkInterfaces() | Where-Object {
            $_.OperationalStatus -eq 'Up' -and ($_.Name.Contains($provider, [StringComparison]::OrdinalIgnoreCase) -or
                $_.Description.Contains($provider, [StringComparison]::OrdinalIgnoreCase))
        } | Select-Object -First 1
    }
    [ordered]@{
        provider   = $provider
        connected  = [bool]$nic
        interface  = $nic ? $nic.Name : $null
        assessment = $nic ? "$provider connected ($($nic.Name))" : "$provider not connected"
    }
}

function Get-Preflight($Prof) {
    $checks = @(if ($Firefox) { New-Check 'Firefox' 'PASS' $Firefox } else { New-Check 'Firefox' 'FAIL' 'Firefox not found on this machine' })
    $checks += if (Test-Path -LiteralPath $Prof.dir -PathType Container) { New-Check 'Profile folder' 'PASS' $Prof.dir }
    else { New-Check 'Profile folder' 'FAIL' "Profile folder $($Prof.dir) does not exist" }
    if ($Prof.policy -ne 'disabled') {
        $checks += if ($Vpn.connected) { New-Check 'VPN' 'PASS' $Vpn.assessment }
        else { New-Check 'VPN' ($Prof.policy -eq 'strict' ? 'FAIL' : 'WARN') "$($Vpn.assessment) (policy: $($Prof.policy))" }
    }
    $firstFail = $checks | Where-Object { $_.status -eq 'FAIL' } | Select-Object -First 1
    [ordered]@{
        profile = $Prof.name; policy = $Prof.policy; canLaunch = -not $firstFail
        blockReason = $firstFail ? $firstFail.detail : $null; proton = $Vpn; checks = $checks
    }
}

function Read-Prefs([string]$Path) {
    $prefs = [ordered]@{}
    if (Test-Path -LiteralPath $Path -PathType Leaf) {
        foreach ($m in [regex]::Matches([IO.File]::ReadAllText($Path), '(?m)^\s*user_pref\(\s*"([^"]+)"\s*,\s*(.+?)\s*\)\s*;')) {
            $prefs[$m.Groups[1].Value] = $m.Groups[2].Value
        }
    }
    $prefs
}

# Every canonical pref must stand in the profile's user.js with the same value.
function Get-Audit($Prof) {
    if (-not (Test-Path -LiteralPath $Prof.dir -PathType Container)) {
        return [ordered]@{ profile = $Prof.name; checks = @(New-Check 'Profile folder' 'FAIL' "Profile folder $($Prof.dir) does not exist") }
    }
    $have = Read-Prefs (Join-Path $Prof.dir 'user.js')
    $want = Read-Prefs (Join-Path $ConfigDir 'user.js')
    $checks = @(foreach ($key in $want.Keys) {
            if (-not $have.Contains($key)) { New-Check "pref $key" 'FAIL' "missing (expected $($want[$key]))" }
            elseif ($have[$key] -ne $want[$key]) { New-Check "pref $key" 'FAIL' "is $($have[$key]), expected $($want[$key])" }
            else { New-Check "pref $key" 'PASS' $want[$key] }
        })
    $checks += if (Test-Path -LiteralPath (Join-Path $Prof.dir 'prefs.js')) { New-Check 'First run' 'PASS' 'Firefox has used this profile' }
    else { New-Check 'First run' 'WARN' 'Never started (no prefs.js); launch it once to initialise Firefox' }
    [ordered]@{ profile = $Prof.name; checks = $checks }
}

function Test-AuditFails($Prof) { [bool]((Get-Audit $Prof).checks | Where-Object { $_.status -eq 'FAIL' }) }

# ---- commands ----

function Invoke-SaveSettings {
    $new = $Json | ConvertFrom-Json -AsHashtable
    foreach ($key in $SettingKeys) { if ($new.ContainsKey($key)) { $Settings[$key] = $new[$key] } }
    foreach ($key in 'osintBaseLaunchPolicy', 'personaLaunchPolicy') {
        if ($Settings[$key] -cnotin $Policies) { Fail 'INVALID_SETTING' "$key must be one of: $($Policies -join ', ')." }
    }
    $script:DataRoot = Get-DataRoot
    Write-Json (Join-Path $ConfigDir 'settings.json') $Settings
    $Settings
}

function Invoke-Launch {
    $prof = Get-Profile $Target
    $preflight = Get-Preflight $prof
    if (-not $preflight.canLaunch) { return [ordered]@{ launched = $false; reason = $preflight.blockReason; processId = $null } }
    # Redirected, so the browser never holds the caller's output pipe open.
    $log = Join-Path ([IO.Path]::GetTempPath()) "osint-browser-$Target.log"
    $process = Start-Process -FilePath $Firefox -ArgumentList '-profile', "`"$($prof.dir)`"", '-no-remote' `
        -RedirectStandardOutput $log -RedirectStandardError "$log.err" -PassThru
    [ordered]@{ launched = $true; reason = $null; processId = $process.Id }
}

function Invoke-NewPersona {
    Assert-ProfileName $Target
    if (((Get-Profiles) | Where-Object { $_.name -eq $Target }) -or (Test-Path -LiteralPath (Join-Path $DataRoot $Target))) {
        Fail 'ALREADY_EXISTS' "A profile named '$Target' already exists in $DataRoot."
    }
    $temp = [IO.Path]::GetFullPath([IO.Path]::GetTempPath())
    if (-not $ConfirmEphemeral -and "$DataRoot$([IO.Path]::DirectorySeparatorChar)".StartsWith($temp)) {
        Fail 'CONFIRMATION_REQUIRED' ("The data root $DataRoot lies inside the system's temp folder, so '$Target' would be an " +
            'ephemeral profile that the system may delete at any time. Create it anyway?')
    }
    New-ManagedProfile $Target
    $records = @(Read-Registry)
    $records += [ordered]@{ name = $Target; purpose = $Purpose; coverStory = ''; status = 'INACTIVE'; services = ''
        email = ''; socialAccounts = ''; notes = $Notes; created = (Get-Date).ToString('o') }
    Write-Registry $records
    [ordered]@{ name = $Target; directory = (Join-Path $DataRoot $Target) }
}

function Invoke-EditPersona {
    $records = @(Read-Registry)
    $record = $records | Where-Object { $_.name -eq $Target }
    if (-not $record) { Fail 'NOT_FOUND' "No registry record for '$Target' in $DataRoot." }
    $record.purpose = $Purpose; $record.coverStory = $CoverStory; $record.status = $Status; $record.services = $Services
    $record.email = $Email; $record.socialAccounts = $SocialAccounts; $record.notes = $Notes
    Write-Registry $records
    [ordered]@{ name = $Target }
}

# Settings, registry and each profile's prefs only: cookies, logins and sessions never leave the profile.
function Invoke-Backup {
    $dest = Join-Path $PSScriptRoot "Backups/$((Get-Date).ToString('yyyyMMdd-HHmmss-fff'))"
    $files = @(@{ from = Join-Path $ConfigDir 'settings.json'; to = 'Config/settings.json' }
        @{ from = Join-Path $DataRoot 'registry.json'; to = 'registry.json' })
    foreach ($prof in Get-Profiles) {
        foreach ($name in 'user.js', 'prefs.js') { $files += @{ from = Join-Path $prof.dir $name; to = "profiles/$($prof.name)/$name" } }
    }
    $copied = @(foreach ($file in $files) {
            if (Test-Path -LiteralPath $file.from -PathType Leaf) {
                $to = Join-Path $dest $file.to
                $null = New-Item -ItemType Directory -Force -Path (Split-Path -Parent $to)
                Copy-Item -LiteralPath $file.from -Destination $to
                $file.to
            }
        })
    $null = New-Item -ItemType Directory -Force -Path $dest
    [ordered]@{ destination = $dest; files = $copied }
}

function Get-RepairPlan {
    [ordered]@{
        profilesAffected = @((Get-Profiles) | Where-Object { Test-AuditFails $_ } | ForEach-Object { $_.name })
        willCloseFirefox = (Get-FirefoxProcesses).Count -gt 0
    }
}

function Invoke-Repair {
    $plan = Get-RepairPlan
    $backup = Invoke-Backup
    if ($plan.willCloseFirefox) { Stop-Firefox }
    $results = @(foreach ($name in $plan.profilesAffected) {
            $dir = Join-Path $DataRoot $name
            if (Test-Path -LiteralPath $dir -PathType Container) {
                Copy-Item -LiteralPath (Join-Path $ConfigDir 'user.js') -Destination (Join-Path $dir 'user.js') -Force
                [ordered]@{ profile = $name; repaired = $true; detail = 'canonical user.js written' }
            }
            else { [ordered]@{ profile = $name; repaired = $false; detail = "profile folder $dir does not exist" } }
        })
    [ordered]@{ backupLocation = $backup.destination; results = $results }
}

function Export-Manifest([string]$Path) {
    $path = [IO.Path]::GetFullPath($Path)
    $profiles = @(foreach ($prof in Get-Profiles) {
            $entry = [ordered]@{ name = $prof.name; type = $prof.type }
            if ($prof.record) {
                foreach ($key in 'purpose', 'coverStory', 'status', 'services', 'email', 'socialAccounts', 'notes') { $entry[$key] = $prof.record[$key] }
            }
            $entry
        })
    Write-Json $path ([ordered]@{ format = 'osint-browser-profile-export'; version = 1; exportedAt = (Get-Date).ToString('o'); profiles = $profiles })
    $hash = (Get-FileHash -LiteralPath $path -Algorithm SHA256).Hash.ToLowerInvariant()
    [IO.File]::WriteAllText("$path.sha256", "$hash  $(Split-Path -Leaf $path)`n")
    [ordered]@{ outputPath = $path; profileCount = $profiles.Count; profiles = @($profiles | ForEach-Object { $_.name }); integrityFilePath = "$path.sha256" }
}

# Each profile is made fresh and empty; one that exists here is reported, never overwritten.
function Import-Manifest([string]$Path) {
    $path = [IO.Path]::GetFullPath($Path)
    if (-not (Test-Path -LiteralPath $path -PathType Leaf)) { Fail 'NOT_FOUND' "Manifest not found: $path" }
    if (Test-Path -LiteralPath "$path.sha256") {
        $expected = ([IO.File]::ReadAllText("$path.sha256").Trim() -split '\s+')[0]
        if ($expected -ne (Get-FileHash -LiteralPath $path -Algorithm SHA256).Hash) {
            Fail 'INTEGRITY_MISMATCH' "The manifest $path does not match its SHA-256 in $path.sha256; it was changed or damaged."
        }
    }
    $known = @((Get-Profiles) | ForEach-Object { $_.name })
    $results = @(foreach ($entry in @((Read-Json $path).profiles)) {
            $name = [string]$entry.name
            try {
                Assert-ProfileName $name
                if (Test-Path -LiteralPath (Join-Path $DataRoot $name)) {
                    Fail 'ALREADY_EXISTS' "'$name' already exists here; it was left untouched."
                }
                New-ManagedProfile $name
                if ($entry.type -ne 'base' -and $name -notin $known) {
                    $records = @(Read-Registry)
                    $records += [ordered]@{ name = $name; purpose = [string]$entry.purpose; coverStory = [string]$entry.coverStory
                        status = [string]($entry.status ?? 'INACTIVE'); services = [string]$entry.services; email = [string]$entry.email
                        socialAccounts = [string]$entry.socialAccounts; notes = [string]$entry.notes; created = (Get-Date).ToString('o') }
                    Write-Registry $records
                }
                [ordered]@{ name = $name; imported = $true; code = $null; reason = $null }
            }
            catch {
                [ordered]@{ name = $name; imported = $false; code = $_.Exception.Code ?? 'IMPORT_FAILED'; reason = $_.Exception.Message }
            }
        })
    [ordered]@{ manifest = $path; results = $results }
}

function Invoke-Setup {
    if ((Get-FirefoxProcesses).Count -gt 0) {
        if (-not $CloseFirefox) { Fail 'CONFIRMATION_REQUIRED' 'Firefox is running. Setup has to close it before it changes any profile.' }
        Stop-Firefox
    }
    $steps = @()
    if ($Firefox) { $steps += New-Step 'Firefox' 'OK' "found: $Firefox" }
    else {
        try {
            $install = Invoke-InstallFirefox
            $steps += if ($install.installed) { New-Step 'Firefox' 'OK' "installed: $Firefox" }
            else { New-Step 'Firefox' 'FAIL' "winget exit code $($install.exitCode), Firefox still not found" }
        }
        catch { $steps += New-Step 'Firefox' 'FAIL' $_.Exception.Message }
    }

    $manifestPath = $Manifest ? $Manifest : (Join-Path $ConfigDir 'profile-export.json')
    $outcome = [ordered]@{}
    if (-not (Test-Path -LiteralPath $manifestPath)) { $steps += New-Step 'Import profiles' 'OK' "no manifest at $manifestPath; nothing to import" }
    else {
        try {
            foreach ($item in (Import-Manifest $manifestPath).results) { $outcome[$item.name] = $item }
            $failed = @($outcome.Values | Where-Object { -not $_.imported -and $_.code -ne 'ALREADY_EXISTS' }).Count
            $steps += New-Step 'Import profiles' ($failed ? 'FAIL' : 'OK') "$($outcome.Count) in manifest, $failed failed"
        }
        catch { $steps += New-Step 'Import profiles' 'FAIL' $_.Exception.Message }
    }

    $names = $outcome.Count ? @($outcome.Keys) : @((Get-Profiles) | ForEach-Object { $_.name })
    $profiles = @(foreach ($name in $names) {
            $item = $outcome[$name]
            $action = if (-not $item) { 'checked' } elseif ($item.imported) { 'imported' } elseif ($item.code -eq 'ALREADY_EXISTS') { 'already present' } else { 'import failed' }
            $dir = Join-Path $DataRoot $name
            $problem = if ($item -and -not $item.imported -and $item.code -ne 'ALREADY_EXISTS') { $item.reason }
            elseif (-not (Test-Path -LiteralPath $dir -PathType Container)) { "profile folder $dir does not exist" }
            elseif (Test-AuditFails @{ name = $name; dir = $dir }) { 'not hardened; run Repair' }
            [ordered]@{ name = $name; ready = -not $problem; action = $action; detail = $problem }
        })
    $ready = @($profiles | Where-Object { $_.ready }).Count
    $steps += New-Step 'Check profiles' ($ready -eq $profiles.Count ? 'OK' : 'FAIL') "$ready/$($profiles.Count) ready"
    [ordered]@{ success = -not ($steps | Where-Object { $_.status -eq 'FAIL' }); steps = $steps; profiles = $profiles }
}

function New-Package {
    $output = [IO.Path]::GetFullPath($Target)
    $stage = Join-Path ([IO.Path]::GetTempPath()) "osint-package-$([guid]::NewGuid())"
    try {
        $null = New-Item -ItemType Directory -Force -Path (Join-Path $stage 'Config')
        Copy-Item -LiteralPath $PSCommandPath -Destination $stage
        Get-ChildItem -LiteralPath $ConfigDir -File | Where-Object { $_.Name -notin 'secrets.json', 'profile-export.json', 'profile-export.json.sha256' } |
            Copy-Item -Destination (Join-Path $stage 'Config')
        $export = Export-Manifest (Join-Path $stage 'Config/profile-export.json')

        $warnings = @()
        $project = Join-Path $PSScriptRoot 'OsintBrowserManager.App/OsintBrowserManager.App.csproj'
        if (-not (Test-Path -LiteralPath $project)) { $warnings += "The GUI project ($project) is not here." }
        elseif (-not (Get-Command dotnet -ErrorAction SilentlyContinue)) { $warnings += 'The .NET SDK (dotnet) was not found.' }
        else {
            $log = @(dotnet publish $project -c Release -o (Join-Path $stage 'App') --nologo 2>&1 | ForEach-Object { "$_" })
            if ($LASTEXITCODE -ne 0) { $warnings += "dotnet publish failed (exit code $LASTEXITCODE): $(($log | Select-Object -Last 5) -join ' ')" }
        }
        if (Test-Path -LiteralPath $output) { Remove-Item -LiteralPath $output -Force }
        Compress-Archive -Path (Join-Path $stage '*') -DestinationPath $output
        [ordered]@{ outputPath = $output; profileCount = $export.profileCount; profiles = $export.profiles
            guiIncluded = -not $warnings; warnings = $warnings }
    }
    finally { Remove-Item -LiteralPath $stage -Recurse -Force -ErrorAction SilentlyContinue }
}

# ---- passive recon ----

# Public services; Config/endpoints.json may point any of them elsewhere (the stand-in, a mirror).
$DefaultEndpoints = [ordered]@{
    dohUrl           = 'https://cloudflare-dns.com/dns-query'
    rdapBootstrapUrl = 'https://data.iana.org/rdap/dns.json'
    rdapFallbackUrl  = 'https://rdap.org'
    crtShUrl         = 'https://crt.sh'
    shodanUrl        = 'https://api.shodan.io'
}
$DnsTypes = [ordered]@{ A = 1; AAAA = 28; CNAME = 5; MX = 15; NS = 2; TXT = 16 }
$SubdomainCap = 15

function Get-Json([string]$Uri) {
    try { $Http.GetStringAsync($Uri).GetAwaiter().GetResult() | ConvertFrom-Json -AsHashtable -DateKind String }
    catch { throw ($_.Exception.InnerException ?? $_.Exception).Message }
}

# NXDOMAIN is an empty answer, not an error.
function Resolve-Dns([string]$Name, [string]$Type) {
    $answer = Get-Json "$($Endpoints.dohUrl)?name=$([uri]::EscapeDataString($Name))&type=$Type"
    if ($answer.Status -notin 0, 3) { throw "$Type lookup for $Name failed (DNS status $($answer.Status))" }
    @($answer.Answer | Where-Object { $_ -and $_.type -eq $DnsTypes[$Type] } | ForEach-Object { $_.data.Trim('"') })
}

function ConvertTo-RdapInfo($Rdap, [string]$Provider) {
    [ordered]@{
        available = $true; provider = $Provider; reason = $null
        events = @($Rdap.events | Where-Object { $_ } | ForEach-Object { [ordered]@{ action = $_.eventAction; date = $_.eventDate } })
        nameservers = @($Rdap.nameservers | Where-Object { $_ } | ForEach-Object { $_.ldhName.ToLowerInvariant() })
        status = @($Rdap.status | Where-Object { $_ })
    }
}

# The registry's own server from the IANA bootstrap first, then the rdap.org aggregator.
function Get-Rdap([string]$Domain) {
    $errors = @()
    try {
        $tld = $Domain.Split('.')[-1]
        $server = $null
        foreach ($service in (Get-Json $Endpoints.rdapBootstrapUrl).services) { if ($service[0] -contains $tld) { $server = $service[1][0]; break } }
        if (-not $server) { throw "no RDAP server for .$tld in the bootstrap file" }
        return ConvertTo-RdapInfo (Get-Json "$($server.TrimEnd('/'))/domain/$Domain") 'direct'
    }
    catch { $errors += "direct: $_" }
    try { return ConvertTo-RdapInfo (Get-Json "$($Endpoints.rdapFallbackUrl)/domain/$Domain") 'rdap.org' }
    catch { $errors += "rdap.org: $_" }
    [ordered]@{ available = $false; provider = $null; reason = $errors -join '; '; events = @(); nameservers = @(); status = @() }
}

function Invoke-Recon([string]$Domain) {
    $domain = $Domain.Trim().TrimEnd('.').ToLowerInvariant()
    if (-not $domain) { Fail 'INVALID_DOMAIN' 'Enter a domain.' }
    $script:Endpoints = $DefaultEndpoints
    $endpointsPath = Join-Path $ConfigDir 'endpoints.json'
    if (Test-Path -LiteralPath $endpointsPath) { $overrides = Read-Json $endpointsPath; foreach ($key in @($overrides.Keys)) { $Endpoints[$key] = $overrides[$key] } }
    $script:Http = [Net.Http.HttpClient]::new()
    $Http.Timeout = [TimeSpan]::FromSeconds(20)
    $Http.DefaultRequestHeaders.Accept.ParseAdd('application/dns-json')
    $Http.DefaultRequestHeaders.Accept.ParseAdd('application/json')

    $records = [ordered]@{}
    $dnsErrors = @(foreach ($type in $DnsTypes.Keys) {
            try { $records[$type] = @(Resolve-Dns $domain $type) } catch { $records[$type] = @(); "${type}: $_" }
        })

    try {
        $certs = @(Get-Json "$($Endpoints.crtShUrl)/?q=$([uri]::EscapeDataString("%.$domain"))&output=json")
        $subdomains = @($certs | ForEach-Object { $_.name_value -split '\s+' } | ForEach-Object { $_.Trim().ToLowerInvariant() } |
                Where-Object { $_.EndsWith(".$domain") -and -not $_.Contains('*') } | Sort-Object -Unique)
        $ct = [ordered]@{ available = $true; reason = $null; certificateCount = @($certs | ForEach-Object { $_.id } | Sort-Object -Unique).Count; subdomains = $subdomains }
    }
    catch { $ct = [ordered]@{ available = $false; reason = "$_"; certificateCount = 0; subdomains = @() } }

    $resolution = @(foreach ($name in ($ct.subdomains | Select-Object -First $SubdomainCap)) {
            $ips = @(); $errors = @()
            foreach ($type in 'A', 'AAAA') { try { $ips += @(Resolve-Dns $name $type) } catch { $errors += "$_" } }
            [ordered]@{ hostname = $name; ips = $ips; errors = $errors }
        })
    $addresses = @(@($records.A) + @($records.AAAA) + @($resolution | ForEach-Object { $_.ips }) | Select-Object -Unique)

    $ownership = @(foreach ($ip in $addresses) {
            try {
                $net = Get-Json "$($Endpoints.rdapFallbackUrl)/ip/$ip"
                [ordered]@{ ipAddress = $ip; available = $true; reason = $null; name = $net.name; country = $net.country
                    startAddress = $net.startAddress; endAddress = $net.endAddress }
            }
            catch { [ordered]@{ ipAddress = $ip; available = $false; reason = "$_" } }
        })

    $secretsPath = Join-Path $ConfigDir 'secrets.json'
    $key = if (Test-Path -LiteralPath $secretsPath) { (Read-Json $secretsPath).shodanApiKey }
    $shodan = @(if ($key) {
            foreach ($ip in $addresses | Where-Object { $_ -match '^\d+\.\d+\.\d+\.\d+$' }) {
                try {
                    $hostInfo = Get-Json "$($Endpoints.shodanUrl)/shodan/host/$($ip)?key=$([uri]::EscapeDataString($key))"
                    [ordered]@{ ipAddress = $ip; available = $true; reason = $null; ports = @($hostInfo.ports); organization = $hostInfo.org
                        services = @($hostInfo.data | Where-Object { $_ } | ForEach-Object { [ordered]@{ port = $_.port; transport = $_.transport; product = $_.product; version = $_.version } }) }
                }
                catch { [ordered]@{ ipAddress = $ip; available = $false; reason = "$_" } }
            }
        })

    [ordered]@{
        domain = $domain; dns = [ordered]@{ records = $records; errors = $dnsErrors }; rdap = Get-Rdap $domain
        certificateTransparency = $ct; subdomainResolution = $resolution
        subdomainsResolvedCount = @($resolution | Where-Object { $_.ips.Count }).Count
        subdomainsSkippedCount = [Math]::Max(0, $ct.subdomains.Count - $SubdomainCap)
        ipOwnership = $ownership; shodanConfigured = [bool]$key; shodanLookups = $shodan
    }
}

# ---- main ----

try {
    $Settings = Get-Settings
    $DataRoot = Get-DataRoot
    $Firefox = Find-Firefox
    $Vpn = Get-VpnState
    $result = switch ($Command) {
        'status' {
            [ordered]@{ firefox = Get-FirefoxEnvironment; proton = $Vpn; settings = $Settings
                profiles = @((Get-Profiles) | ForEach-Object { Get-Preflight $_ }) }
        }
        'audit' { [ordered]@{ firefox = Get-FirefoxEnvironment; profiles = @((Get-Profiles) | ForEach-Object { Get-Audit $_ }) } }
        'profile-status' {
            $prof = Get-Profile $Target
            [ordered]@{ preflight = Get-Preflight $prof; audit = Get-Audit $prof; registry = $prof.record; firefox = Get-FirefoxEnvironment }
        }
        'settings' { $Settings }
        'save-settings' { Invoke-SaveSettings }
        'launch' { Invoke-Launch }
        'install-firefox' { Invoke-InstallFirefox }
        'new-persona' { Invoke-NewPersona }
        'edit-persona' { Invoke-EditPersona }
        'backup' { Invoke-Backup }
        'repair-plan' { Get-RepairPlan }
        'repair' { Invoke-Repair }
        'export' { Export-Manifest $Target }
        'import' { Import-Manifest $Target }
        'setup' { Invoke-Setup }
        'package' { New-Package }
        'recon' { Invoke-Recon $Target }
        default { Fail 'UNKNOWN_COMMAND' "Unknown command '$Command'." }
    }
    [Console]::Out.WriteLine((ConvertTo-Json -InputObject $result -Depth 12 -Compress))
    exit 0
}
catch {
    $code = $_.Exception -is [CliError] ? $_.Exception.Code : 'ERROR'
    [Console]::Out.WriteLine((ConvertTo-Json -InputObject ([ordered]@{ error = $_.Exception.Message; code = $code }) -Compress))
    exit 1
}
