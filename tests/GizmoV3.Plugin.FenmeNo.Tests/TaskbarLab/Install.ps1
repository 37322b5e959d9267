# Lab release installer: copies the release into %ProgramFiles%\FenmeNo Taskbar.
$ErrorActionPreference = 'Stop'
$target = Join-Path $env:ProgramFiles 'FenmeNo Taskbar'
New-Item -ItemType Directory -Force -Path $target | Out-Null
Copy-Item -Path (Join-Path $PSScriptRoot '*') -Destination $target -Recurse -Force
