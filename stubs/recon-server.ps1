#!/usr/bin/env pwsh
# STAND-IN for the public services that `OSINT-Browser.ps1 recon` asks, which this machine cannot reach:
# DNS-over-HTTPS JSON, the IANA RDAP bootstrap, an RDAP registry server and rdap.org (domain and ip),
# crt.sh's JSON and Shodan's host API. Every answer is computed from one data file of a made-up
# domain (recon-data.json); a name or address that it does not hold gets the protocol's "not found".
#   pwsh stubs/recon-server.ps1 [-Port 8053]   then point Config/endpoints.json at http://127.0.0.1:PORT
param([int]$Port = 8053, [string]$DataFile = (Join-Path $PSScriptRoot 'recon-data.json'))

$ErrorActionPreference = 'Stop'
$data = Get-Content -LiteralPath $DataFile -Raw | ConvertFrom-Json -AsHashtable -DateKind String
$types = @{ '1' = 'A'; '28' = 'AAAA'; '5' = 'CNAME'; '15' = 'MX'; '2' = 'NS'; '16' = 'TXT' }
$numbers = @{}; foreach ($k in $types.Keys) { $numbers[$types[$k]] = [int]$k }

# Same-family addresses compare as big-endian byte strings.
function Test-InRange([string]$Ip, $Net) {
    $bytes = [Net.IPAddress]::Parse($Ip).GetAddressBytes()
    $lo = [Net.IPAddress]::Parse($Net.startAddress).GetAddressBytes()
    $hi = [Net.IPAddress]::Parse($Net.endAddress).GetAddressBytes()
    if ($bytes.Length -ne $lo.Length) { return $false }
    $aboveLo = $false; $belowHi = $false
    for ($i = 0; $i -lt $bytes.Length; $i++) {
        if (-not $aboveLo -and $bytes[$i] -ne $lo[$i]) { if ($bytes[$i] -lt $lo[$i]) { return $false }; $aboveLo = $true }
        if (-not $belowHi -and $bytes[$i] -ne $hi[$i]) { if ($bytes[$i] -gt $hi[$i]) { return $false }; $belowHi = $true }
    }
    $true
}

# A resolver follows a CNAME to the records of its target, as real ones do.
function Get-DnsAnswer([string]$Name, [string]$Type) {
    $name = $Name.TrimEnd('.').ToLowerInvariant()
    $zone = $data.records[$name]
    if (-not $zone) { return @{ Status = 3; Answer = @() } }
    $answer = @()
    if ($Type -ne 'CNAME' -and $zone.CNAME) {
        $answer += @{ name = "$name."; type = 5; TTL = 300; data = $zone.CNAME[0] }
        $answer += (Get-DnsAnswer $zone.CNAME[0] $Type).Answer
    }
    foreach ($value in @($zone[$Type])) {
        if ($value) { $answer += @{ name = "$name."; type = $numbers[$Type]; TTL = 300; data = $Type -eq 'TXT' ? "`"$value`"" : $value } }
    }
    @{ Status = 0; Answer = $answer }
}

function Get-DomainRdap([string]$Name) {
    if ($Name.ToLowerInvariant() -ne $data.domain) { return 404, @{ errorCode = 404; title = 'Not Found' } }
    200, @{ objectClassName = 'domain'; ldhName = $data.domain; status = $data.registration.status; events = $data.registration.events
        nameservers = @($data.registration.nameservers | ForEach-Object { @{ objectClassName = 'nameserver'; ldhName = $_ } }) }
}

function Get-Answer($Request) {
    $path = $Request.Url.AbsolutePath.TrimEnd('/')
    $query = $Request.QueryString
    $base = "http://$($Request.Url.Authority)"
    switch -Regex ($path) {
        '^/dns-query$' { return 200, (Get-DnsAnswer $query['name'] ($types[$query['type']] ?? $query['type'])) }
        '^/bootstrap/dns\.json$' { return 200, @{ version = '1.0'; services = @(, @(@($data.domain.Split('.')[-1]), @("$base/registry/"))) } }
        '^/(registry|rdap)/domain/(.+)$' { return Get-DomainRdap $Matches[2] }
        '^/rdap/ip/(.+)$' {
            $ip = $Matches[1]
            $net = $data.networks | Where-Object { Test-InRange $ip $_ } | Select-Object -First 1
            if (-not $net) { return 404, @{ errorCode = 404; title = 'Not Found' } }
            return 200, @{ objectClassName = 'ip network'; name = $net.name; country = $net.country; startAddress = $net.startAddress; endAddress = $net.endAddress }
        }
        '^/crtsh$' {
            $suffix = ($query['q'] ?? '').TrimStart('%').TrimStart('.').ToLowerInvariant()
            return 200, @($data.certificates | Where-Object { $_.names | Where-Object { $_ -eq $suffix -or $_.EndsWith(".$suffix") } } |
                    ForEach-Object { @{ id = $_.id; issuer_name = 'C=XX, O=Stand-in CA'; common_name = $_.names[0]; name_value = $_.names -join "`n" } })
        }
        '^/shodan/host/(.+)$' {
            if (-not $query['key']) { return 401, @{ error = 'Please provide a valid API key.' } }
            $hostInfo = $data.hosts[$Matches[1]]
            if (-not $hostInfo) { return 404, @{ error = 'No information available for that IP.' } }
            return 200, @{ ip_str = $Matches[1]; org = $hostInfo.org; ports = @($hostInfo.services | ForEach-Object { $_.port })
                data = @($hostInfo.services | ForEach-Object { @{ port = $_.port; transport = $_.transport; product = $_.product; version = $_.version } }) }
        }
    }
    404, @{ error = "no such endpoint: $path" }
}

$listener = [Net.HttpListener]::new()
$listener.Prefixes.Add("http://127.0.0.1:$Port/")
$listener.Start()
Write-Output "recon stand-in listening on http://127.0.0.1:$Port"
while ($listener.IsListening) {
    $context = $listener.GetContext()
    try { $status, $body = Get-Answer $context.Request }
    catch { $status, $body = 500, @{ error = "$_" } }
    $bytes = [Text.Encoding]::UTF8.GetBytes((ConvertTo-Json -InputObject $body -Depth 10 -Compress))
    $context.Response.StatusCode = $status
    $context.Response.ContentType = 'application/json'
    $context.Response.OutputStream.Write($bytes, 0, $bytes.Length)
    $context.Response.Close()
}
