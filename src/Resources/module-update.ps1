# FenmeNo plug-in update helper for a Windows service host.
#
# The plug-in writes this script to its bridge folder (<plug-in folder>\module-update) and starts the
# scheduled task "FenmeNo.ModuleUpdater" after it puts a signed request into inbox\. The task runs,
# as an account allowed to stop the host service and write the plug-in folder:
#   powershell.exe -NoProfile -ExecutionPolicy Bypass -File <bridge>\module-update.ps1 -ServiceName <service> -WebPort <port>
# For each request without a status yet it verifies the request, downloads the DLL, checks its
# SHA-256, asks the plug-in to drain, stops the service, replaces the DLL (keeping a backup), starts
# the service and checks the version the plug-in reports. A failure after the DLL is touched is
# rolled back. Every state goes to outbox\<id>.json, heartbeats to heartbeat.json.
param(
    [Parameter(Mandatory = $true)][string]$ServiceName,
    [Parameter(Mandatory = $true)][ValidateRange(1, 65535)][int]$WebPort,
    [string]$BridgeDir = $PSScriptRoot,
    [string]$PluginDir = (Split-Path -Parent $PSScriptRoot)
)

Set-StrictMode -Version 2
$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'

$Schema = 1
$HelperVersion = '0.1.0'
$DllName = 'GizmoV3.Plugin.FenmeNo.dll'
# FENMENO_MODULE_UPDATE_DLL_URL points the download elsewhere, e.g. at a local file server for a trial.
$DllUrl = $env:FENMENO_MODULE_UPDATE_DLL_URL
if (-not $DllUrl) { $DllUrl = 'https://plugin-updates.example/global/gizmo-api/v3/GizmoV3.Plugin.FenmeNo.dll' }
$MaxDllBytes = 64MB
$MaxMetadataBytes = 16KB
# The plug-in waits up to 180 s for its grants and then answers .drain-failed itself.
$DrainSeconds = 240
$VerifySeconds = 180
$HeartbeatSeconds = 10
$VersionPattern = '^(0|[1-9][0-9]{0,8})\.(0|[1-9][0-9]{0,8})\.(0|[1-9][0-9]{0,8})(\.(0|[1-9][0-9]{0,8}))?$'
$HashPattern = '^[a-f0-9]{64}$'
$GuidPattern = '^[0-9a-f]{8}-[0-9a-f]{4}-[0-9a-f]{4}-[0-9a-f]{4}-[0-9a-f]{12}$'
$Inbox = Join-Path $BridgeDir 'inbox'
$Outbox = Join-Path $BridgeDir 'outbox'
$Dll = Join-Path $PluginDir $DllName
$Utf8 = New-Object System.Text.UTF8Encoding $false

$script:Enrollment = $null
$script:Beat = [DateTime]::MinValue
$script:Id = ''
$script:Version = ''
$script:Replaced = $false

function Fail([string]$Code) { throw [System.InvalidOperationException]::new("UPDATE:$Code") }
function Get-FailCode($ErrorRecord, [string]$Default) {
    $message = $ErrorRecord.Exception.Message
    if ($message -like 'UPDATE:*') { return $message.Substring(7) }
    Write-Host "module-update: ${script:Id}: $message"
    return $Default
}

function Test-Version($Value) { return ($Value -is [string]) -and $Value.Length -le 40 -and ($Value -cmatch $VersionPattern) }
function Test-Hash($Value) { return ($Value -is [string]) -and ($Value -cmatch $HashPattern) }
function Test-Id($Value) { return ($Value -is [string]) -and ($Value.ToLowerInvariant() -cmatch $GuidPattern) -and $Value -ne [Guid]::Empty.ToString() }
function Test-Integer($Value) { return ($Value -is [int]) -or ($Value -is [long]) }

function Compare-Version([string]$Left, [string]$Right) {
    if (-not ((Test-Version $Left) -and (Test-Version $Right))) { Fail 'UPDATE_VERSION_INVALID' }
    $first = @($Left.Split('.') | ForEach-Object { [int]$_ }) + @(0, 0, 0, 0)
    $second = @($Right.Split('.') | ForEach-Object { [int]$_ }) + @(0, 0, 0, 0)
    for ($index = 0; $index -lt 4; $index++) {
        if ($first[$index] -ne $second[$index]) { return $first[$index].CompareTo($second[$index]) }
    }
    return 0
}

function Get-Mac([string]$SecretHex, [string]$Message) {
    $key = New-Object byte[] 32
    for ($index = 0; $index -lt 32; $index++) { $key[$index] = [Convert]::ToByte($SecretHex.Substring($index * 2, 2), 16) }
    $hmac = New-Object System.Security.Cryptography.HMACSHA256 (, $key)
    try { $bytes = $hmac.ComputeHash($Utf8.GetBytes($Message)) } finally { $hmac.Dispose() }
    return -join ($bytes | ForEach-Object { $_.ToString('x2') })
}

# Compares every character, so the time taken does not tell where two MACs differ.
function Test-SameMac([string]$Expected, $Actual) {
    if (-not (Test-Hash $Actual)) { return $false }
    $difference = 0
    for ($index = 0; $index -lt 64; $index++) { $difference = $difference -bor ([int]$Expected[$index] -bxor [int]$Actual[$index]) }
    return $difference -eq 0
}

# Camel-case members exactly as the plug-in writes them; unknown or missing members and anything
# above 16 KiB are refused.
function Read-Metadata([string]$Path, [string[]]$Fields) {
    try {
        $bytes = [System.IO.File]::ReadAllBytes($Path)
        if ($bytes.Length -eq 0 -or $bytes.Length -gt $MaxMetadataBytes) { Fail 'UPDATE_METADATA_INVALID' }
        $value = $Utf8.GetString($bytes) | ConvertFrom-Json
    } catch { Fail 'UPDATE_METADATA_INVALID' }
    if ($value -isnot [System.Management.Automation.PSCustomObject]) { Fail 'UPDATE_METADATA_INVALID' }
    $names = @($value.PSObject.Properties | ForEach-Object { $_.Name } | Sort-Object)
    if (($names -join ',') -cne ((@($Fields) | Sort-Object) -join ',')) { Fail 'UPDATE_METADATA_INVALID' }
    return $value
}

function Read-Enrollment {
    try { $enrollment = Read-Metadata (Join-Path $BridgeDir 'enrollment.json') @('schema', 'id', 'platform', 'helperVersion', 'secretHex') }
    catch { Fail 'UPDATE_ENROLLMENT_INVALID' }
    if (-not ((Test-Integer $enrollment.schema) -and $enrollment.schema -eq $Schema -and (Test-Id $enrollment.id) `
        -and $enrollment.platform -ceq 'windows-service' -and (Test-Version $enrollment.helperVersion) -and (Test-Hash $enrollment.secretHex))) {
        Fail 'UPDATE_ENROLLMENT_INVALID'
    }
    return $enrollment
}

# The plug-in's ModuleUpdateProtocol.Verify: structure, then the MAC, then the age window of 600 s
# back and 30 s ahead.
function Test-Request($Request, $Enrollment) {
    if (-not ((Test-Integer $Request.schema) -and $Request.schema -eq $Schema -and (Test-Id $Request.id) `
        -and ($Request.enrollmentId -is [string]) -and $Request.enrollmentId.ToLowerInvariant() -ceq $Enrollment.id.ToLowerInvariant() `
        -and (Test-Version $Request.targetVersion) -and (Test-Hash $Request.sha256) `
        -and (Test-Integer $Request.createdAtUnix) -and $Request.createdAtUnix -gt 0)) { Fail 'UPDATE_REQUEST_INVALID' }
    $payload = @('fenmeno-plugin-update-v1', $Request.schema, $Request.id.ToLowerInvariant(), $Request.enrollmentId.ToLowerInvariant(),
        $Request.targetVersion, $Request.sha256, $Request.createdAtUnix) -join "`n"
    if (-not (Test-SameMac (Get-Mac $Enrollment.secretHex $payload) $Request.mac)) { Fail 'UPDATE_REQUEST_AUTH_INVALID' }
    $now = [DateTimeOffset]::UtcNow.ToUnixTimeSeconds()
    if ($Request.createdAtUnix -lt $now - 600 -or $Request.createdAtUnix -gt $now + 30) { Fail 'UPDATE_REQUEST_EXPIRED' }
}

# Written under a temporary name and renamed, so the plug-in never reads a partial file.
function Write-Atomic([string]$Path, [string]$Text) {
    [System.IO.File]::WriteAllText("$Path.tmp", $Text, $Utf8)
    if (Test-Path -LiteralPath $Path) { [System.IO.File]::Replace("$Path.tmp", $Path, [NullString]::Value) }
    else { [System.IO.File]::Move("$Path.tmp", $Path) }
}

function Write-Heartbeat([switch]$Force) {
    if ($null -eq $script:Enrollment) { return }
    if (-not $Force -and ([DateTime]::UtcNow - $script:Beat).TotalSeconds -lt $HeartbeatSeconds) { return }
    $script:Beat = [DateTime]::UtcNow
    $at = [DateTimeOffset]::UtcNow.ToUnixTimeSeconds()
    $id = $script:Enrollment.id.ToLowerInvariant()
    $mac = Get-Mac $script:Enrollment.secretHex "fenmeno-plugin-update-heartbeat-v1`n$id`n$at`n$HelperVersion"
    $body = [ordered]@{ enrollmentId = $id; atUnix = $at; helperVersion = $HelperVersion; mac = $mac }
    Write-Atomic (Join-Path $BridgeDir 'heartbeat.json') ($body | ConvertTo-Json -Compress)
}

function Write-State([string]$State, [string]$Code = '') {
    $body = [ordered]@{ id = $script:Id; state = $State; targetVersion = $script:Version; code = $Code
        atUtc = [DateTime]::UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", [Globalization.CultureInfo]::InvariantCulture) }
    Write-Atomic (Join-Path $Outbox "$($script:Id).json") ($body | ConvertTo-Json -Compress)
    Write-Heartbeat -Force
    Write-Host "module-update: $($script:Id): $State $Code"
}

function Get-Dll {
    $file = Join-Path $BridgeDir "$($script:Id).dll"
    Invoke-WebRequest -Uri $DllUrl -OutFile $file -UseBasicParsing -TimeoutSec 60
    $length = (Get-Item -LiteralPath $file).Length
    if ($length -eq 0 -or $length -gt $MaxDllBytes) { Remove-Item -LiteralPath $file; Fail 'UPDATE_DOWNLOAD_FAILED' }
    return $file
}

# The plug-in answers draining with inbox\<id>.drained once no grant is running.
function Wait-Drained {
    $deadline = [DateTime]::UtcNow.AddSeconds($DrainSeconds)
    while ([DateTime]::UtcNow -lt $deadline) {
        if (Test-Path -LiteralPath (Join-Path $Inbox "$($script:Id).drained")) { return }
        if (Test-Path -LiteralPath (Join-Path $Inbox "$($script:Id).drain-failed")) { Fail 'UPDATE_DRAIN_FAILED' }
        Write-Heartbeat
        Start-Sleep -Milliseconds 200
    }
    Fail 'UPDATE_DRAIN_TIMEOUT'
}

function Stop-Host { Stop-Service -Name $ServiceName; (Get-Service -Name $ServiceName).WaitForStatus('Stopped', [TimeSpan]::FromSeconds(300)) }
function Start-Host { Start-Service -Name $ServiceName; (Get-Service -Name $ServiceName).WaitForStatus('Running', [TimeSpan]::FromSeconds(300)) }

# The version the restarted host reports, once it answers.
function Get-ManifestVersion {
    $deadline = [DateTime]::UtcNow.AddSeconds($VerifySeconds)
    while ($true) {
        try {
            $version = (Invoke-RestMethod -Uri "http://127.0.0.1:$WebPort/api/fenmeno/manifest" -TimeoutSec 5 -UseBasicParsing).version
            if (Test-Version $version) { return $version }
        } catch { }
        if ([DateTime]::UtcNow -gt $deadline) { Fail 'UPDATE_VERIFY_FAILED' }
        Write-Heartbeat
        Start-Sleep -Seconds 1
    }
}

# Puts the backup back and starts the host again; the host must answer with a version other than
# the target.
function Undo-Update([string]$Code) {
    Write-State 'rolling_back' $Code
    try {
        Stop-Host
        if ($script:Replaced) { Copy-Item -LiteralPath "$Dll.bak" -Destination $Dll -Force }
        Start-Host
        if ((Compare-Version (Get-ManifestVersion) $script:Version) -eq 0) { Fail 'UPDATE_ROLLBACK_FAILED' }
    } catch {
        Write-Host "module-update: $($script:Id): rollback: $($_.Exception.Message)"
        Write-State 'recovery_required' 'UPDATE_ROLLBACK_FAILED'
        return
    }
    Write-State 'rolled_back' $Code
}

function Update-Plugin([string]$Sha256) {
    $file = $null
    try {
        $step = 'UPDATE_DOWNLOAD_FAILED'; Write-State 'downloading'; $file = Get-Dll
        $step = 'UPDATE_HASH_MISMATCH'; Write-State 'checking'
        if ((Get-FileHash -LiteralPath $file -Algorithm SHA256).Hash.ToLowerInvariant() -cne $Sha256) { Fail 'UPDATE_HASH_MISMATCH' }
        $step = 'UPDATE_DRAIN_FAILED'; Write-State 'draining'; Wait-Drained
        $step = 'UPDATE_STOP_FAILED'; Write-State 'stopping'; Stop-Host
    } catch {
        $code = Get-FailCode $_ $step
        if ($file) { Remove-Item -LiteralPath $file -ErrorAction SilentlyContinue }
        Write-State 'failed' $code
        return
    }
    $script:Replaced = $false
    try {
        $step = 'UPDATE_REPLACE_FAILED'; Write-State 'replacing'
        Copy-Item -LiteralPath $Dll -Destination "$Dll.bak" -Force
        Move-Item -LiteralPath $file -Destination $Dll -Force
        $script:Replaced = $true
        $step = 'UPDATE_START_FAILED'; Write-State 'starting'; Start-Host
        $step = 'UPDATE_VERIFY_FAILED'; Write-State 'verifying'
        if ((Compare-Version (Get-ManifestVersion) $script:Version) -ne 0) { Fail 'UPDATE_VERIFY_FAILED' }
    } catch {
        Undo-Update (Get-FailCode $_ $step)
        return
    }
    Write-State 'succeeded'
}

# Requests that have no status in the outbox yet.
$pending = @(Get-ChildItem -LiteralPath $Inbox -Filter '*.json' | Where-Object {
    $_.BaseName -cmatch $GuidPattern -and -not (Test-Path -LiteralPath (Join-Path $Outbox $_.Name)) } | Sort-Object Name)
foreach ($item in $pending) {
    $script:Id = $item.BaseName
    $script:Version = ''
    try {
        $script:Enrollment = Read-Enrollment
        $request = Read-Metadata $item.FullName @('schema', 'id', 'enrollmentId', 'targetVersion', 'sha256', 'createdAtUnix', 'mac')
        if (($request.targetVersion -is [string]) -and $request.targetVersion.Length -le 40) { $script:Version = $request.targetVersion }
        Test-Request $request $script:Enrollment
        if ($request.id.ToLowerInvariant() -cne $script:Id) { Fail 'UPDATE_REQUEST_INVALID' }
    } catch {
        Write-State 'failed' (Get-FailCode $_ 'UPDATE_REQUEST_INVALID')
        continue
    }
    Update-Plugin $request.sha256
}
