# Deploys the FenmeNo taskbar to this PC, one phase per run, as the server's job file asks:
#   probe: compares the install state with the job (needs_install, needs_update or current);
#   apply: checks release.zip against the job's SHA-256 and the release's SHA256SUMS.txt, runs the
#          release's Install.ps1 and writes the PC's default settings with the applied revision.
# Every run ends by writing receipt-<phase>.json beside the job, UTF-8 without BOM. The install
# state is kept in %ProgramData%\FenmeNo\Taskbar. Runs under Windows PowerShell 5.1 and PowerShell 7.
param([Parameter(Mandatory = $true)][string]$Job)

$ErrorActionPreference = 'Stop'
$directory = Split-Path -Parent $Job
$requestId = (Split-Path -Leaf $directory) -replace '^fenmeno-taskbar-', ''
$phase = (Split-Path -Leaf $Job) -replace '^job-(probe|apply)\.json$', '$1'
# Without a request id and phase from the job's own path there is no receipt to write.
if ($requestId -cnotmatch '^[a-f0-9]{32}$' -or $phase -cnotmatch '^(probe|apply)$') { exit 2 }
$utf8 = New-Object Text.UTF8Encoding $false
$root = Join-Path (Join-Path $env:ProgramData 'FenmeNo') 'Taskbar'
$stateFile = Join-Path $root 'state.json'

function Write-Receipt([string]$Status, [string]$Version, [string]$ErrorCode) {
    # Exactly six keys; an absent version or error code is written as an explicit null.
    $text = '{"version":1,"requestId":"' + $requestId + '","phase":"' + $phase + '","status":"' + $Status +
        '","installedVersion":' + $(if ($Version) { '"' + $Version + '"' } else { 'null' }) +
        ',"errorCode":' + $(if ($ErrorCode) { '"' + $ErrorCode + '"' } else { 'null' }) + '}'
    [IO.File]::WriteAllText((Join-Path $directory "receipt-$phase.json"), $text, $utf8)
}

function Get-Sha256([string]$Path) { (Get-FileHash -LiteralPath $Path -Algorithm SHA256).Hash.ToLowerInvariant() }

try {
    $text = [IO.File]::ReadAllText($Job)
    $request = $text | ConvertFrom-Json
    if ($request.version -ne 1 -or $request.requestId -cne $requestId -or $request.phase -cne $phase -or
        [DateTimeOffset]::UtcNow.ToUnixTimeMilliseconds() -gt [long]$request.expiresAtUnixMs) { throw 'The job is expired or not for this run.' }
    $state = $null
    if (Test-Path -LiteralPath $stateFile) { $state = [IO.File]::ReadAllText($stateFile) | ConvertFrom-Json }

    if ($phase -eq 'probe') {
        if ($null -eq $state) { Write-Receipt 'needs_install' }
        else {
            $trusted = @($request.trustedRuntimes | Where-Object { $_.mainSha256 -ceq $state.mainSha256 -and $_.helperSha256 -ceq $state.helperSha256 }).Count -gt 0
            if ($trusted -and $state.version -ceq $request.releaseVersion -and $state.configRevision -ceq $request.configRevision) { Write-Receipt 'current' $state.version }
            elseif (-not $request.autoUpdate) { Write-Receipt 'current' $state.version 'updates_disabled' }
            else { Write-Receipt 'needs_update' $state.version }
        }
        exit 0
    }

    $zip = Join-Path $directory 'release.zip'
    if ((Get-Sha256 $zip) -cne $request.sha256) { throw 'release.zip does not match the job.' }
    # The settings are taken as the job carries them, so their SHA-256 is the revision they claim.
    $config = [regex]::Match($text, '"config":(\{.*\}),"autoUpdate":').Groups[1].Value
    $digest = -join ([Security.Cryptography.SHA256]::Create().ComputeHash($utf8.GetBytes($config)) | ForEach-Object { $_.ToString('x2') })
    if ($digest -cne $request.configRevision) { throw 'The settings do not match their revision.' }

    New-Item -ItemType Directory -Force -Path $root | Out-Null
    $staging = Join-Path $root ('staging-' + $requestId)
    try {
        Expand-Archive -LiteralPath $zip -DestinationPath $staging
        $staging = (Resolve-Path -LiteralPath $staging).ProviderPath
        # Every file of the release but the list itself must be listed, and match its digest.
        $listed = @{}
        foreach ($line in [IO.File]::ReadAllLines((Join-Path $staging 'SHA256SUMS.txt'))) {
            if ($line.Trim().Length -eq 0) { continue }
            if ($line -notmatch '^([0-9a-fA-F]{64}) [ *](.+)$') { throw 'SHA256SUMS.txt is malformed.' }
            $hash = $Matches[1].ToLowerInvariant(); $name = $Matches[2].Replace('\', '/')
            $file = Join-Path $staging $name
            if (-not (Test-Path -LiteralPath $file -PathType Leaf) -or (Get-Sha256 $file) -cne $hash) { throw "$name does not match SHA256SUMS.txt." }
            $listed[$name] = $true
        }
        foreach ($file in Get-ChildItem -LiteralPath $staging -Recurse -File) {
            $name = $file.FullName.Substring($staging.Length + 1).Replace('\', '/')
            if ($name -ne 'SHA256SUMS.txt' -and -not $listed.ContainsKey($name)) { throw "$name is not in SHA256SUMS.txt." }
        }

        $global:LASTEXITCODE = 0
        Push-Location -LiteralPath $staging
        try { & (Join-Path $staging 'Install.ps1') } finally { Pop-Location }
        if ($LASTEXITCODE -ne 0) { throw "Install.ps1 exited with $LASTEXITCODE." }

        [IO.File]::WriteAllText((Join-Path $root 'default-settings.json'), $config, $utf8)
        $installed = [ordered]@{
            version = $request.releaseVersion; configRevision = $request.configRevision
            mainSha256 = Get-Sha256 (Join-Path $staging 'FenmeNo.Taskbar.Prototype.exe')
            helperSha256 = Get-Sha256 (Join-Path (Join-Path $staging 'tray-helper') 'FenmeNo.TrayBridge.exe')
        }
        [IO.File]::WriteAllText($stateFile, ($installed | ConvertTo-Json -Compress), $utf8)
        if ($null -eq $state) { Write-Receipt 'installed' $request.releaseVersion } else { Write-Receipt 'updated' $request.releaseVersion }
    }
    finally { if (Test-Path -LiteralPath $staging) { Remove-Item -LiteralPath $staging -Recurse -Force } }
}
catch {
    [Console]::Error.WriteLine("Deploy.ps1 ($phase): $_")
    Write-Receipt 'failed' $null 'deployment_failed'
}
exit 0
