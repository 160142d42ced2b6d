# Applies the PT-BR translation patch (xdelta) to the game's default.xex. default.xex is replaced only when xdelta3
# succeeded; any failure exits with 1. xdelta3.exe is taken from beside this script, else xdelta3 from PATH.
param([Parameter(Mandatory = $true, Position = 0)][string]$GamePath, [Parameter(Mandatory = $true)][string]$PatchPath)
$ErrorActionPreference = 'Stop'
try {
    $xex = if (Test-Path -LiteralPath $GamePath -PathType Leaf) { $GamePath } else { Join-Path $GamePath 'default.xex' }
    if (-not (Test-Path -LiteralPath $xex -PathType Leaf)) { throw "default.xex not found: $xex" }
    if (-not (Test-Path -LiteralPath $PatchPath -PathType Leaf)) { throw "Patch not found: $PatchPath" }
    $xdelta = Join-Path $PSScriptRoot 'xdelta3.exe'
    if (-not (Test-Path -LiteralPath $xdelta)) { $xdelta = 'xdelta3' }
    $patched = "$xex.patched"
    Write-Output "Patching $xex with $PatchPath"
    & $xdelta -f -d -s $xex $PatchPath $patched
    if ($LASTEXITCODE -ne 0) { Remove-Item -LiteralPath $patched -ErrorAction SilentlyContinue; throw "xdelta3 failed with exit code $LASTEXITCODE; default.xex was left as it was." }
    Move-Item -LiteralPath $patched -Destination $xex -Force
    Write-Output "default.xex patched."
} catch { Write-Output "ERROR: $_"; exit 1 }
