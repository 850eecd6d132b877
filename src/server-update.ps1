# Installs a server release that Launcher.exe has downloaded, checked and extracted. Reads
# job.json beside this script, waits for the launcher processes to end (a pid of 0 is none),
# copies each file from Payload to Root, checks each copy's SHA-256 and only when all match
# records the release in TEAM_SOLMEBEX_Helper/server-release.txt.
$ErrorActionPreference = 'Stop'
$job = [IO.File]::ReadAllText((Join-Path $PSScriptRoot 'job.json')) | ConvertFrom-Json
foreach ($id in @($job.WrapperPid, $job.NativePid)) { if ($id -ne 0) { Wait-Process -Id $id -ErrorAction SilentlyContinue } }
foreach ($f in $job.Files) {
    $target = Join-Path $job.Root $f.Path
    New-Item -ItemType Directory -Force -Path (Split-Path $target) | Out-Null
    Copy-Item -LiteralPath (Join-Path $job.Payload $f.Path) -Destination $target -Force
}
foreach ($f in $job.Files) {
    if ((Get-FileHash -Algorithm SHA256 -LiteralPath (Join-Path $job.Root $f.Path)).Hash -ne $f.SHA256) { throw "Update hash mismatch: $($f.Path)" }
}
$marker = Join-Path $job.Root 'TEAM_SOLMEBEX_Helper'
New-Item -ItemType Directory -Force -Path $marker | Out-Null
[IO.File]::WriteAllText((Join-Path $marker 'server-release.txt'), $job.Release)
