# Installs or updates Play from a package that Setup has downloaded and checked. Setup runs it
# with Windows PowerShell 5.1 and shows each GNSTAGE line as it arrives. The program files go in
# the app folder of the Play data folder; the data beside them stays.
param(
    [Parameter(Mandatory = $true)][string]$Server,
    [switch]$Force,
    [Parameter(Mandatory = $true)][string]$PackagePath
)

$ErrorActionPreference = 'Stop'
$playHome = Join-Path $env:LOCALAPPDATA 'GameNavigator\play'
$app = Join-Path $playHome 'app'
$staging = Join-Path $playHome 'app.new'
$program = Join-Path $app 'game-navigator-play.exe'

try {
    Write-Output 'GNSTAGE:extract'
    if (Test-Path -LiteralPath $staging) { Remove-Item -LiteralPath $staging -Recurse -Force }
    New-Item -ItemType Directory -Path $staging -Force | Out-Null
    Expand-Archive -LiteralPath $PackagePath -DestinationPath $staging -Force
    if (-not (Test-Path -LiteralPath (Join-Path $staging 'game-navigator-play.exe'))) {
        throw 'The package holds no game-navigator-play.exe.'
    }

    Write-Output 'GNSTAGE:replace'
    $running = @(Get-Process -Name 'game-navigator-play' -ErrorAction SilentlyContinue)
    if ($running.Count -gt 0) {
        if (-not $Force) { throw 'Play is running, and only -Force may stop it.' }
        $running | Stop-Process -Force
        $running | Wait-Process -Timeout 10 -ErrorAction SilentlyContinue
    }
    if (Test-Path -LiteralPath $app) { Remove-Item -LiteralPath $app -Recurse -Force }
    Move-Item -LiteralPath $staging -Destination $app

    Write-Output 'GNSTAGE:startup'
    $shell = New-Object -ComObject WScript.Shell
    $shortcut = $shell.CreateShortcut((Join-Path ([Environment]::GetFolderPath('Startup')) 'Game Navigator Play.lnk'))
    $shortcut.TargetPath = $program
    $shortcut.WorkingDirectory = $app
    $shortcut.Save()

    # A firewall rule needs elevation, which this script does not have.
    Write-Output 'GNSTAGE:firewall-skipped'

    Write-Output 'GNSTAGE:install'
    $probe = New-Object System.Net.Sockets.TcpClient
    try { $busy = $probe.ConnectAsync('127.0.0.1', 18780).Wait(400) -and $probe.Connected } catch { $busy = $false } finally { $probe.Close() }
    if ($busy) { Write-Output 'GNSTAGE:port-busy' }

    Write-Output 'GNSTAGE:launch'
    $env:GAMENAVIGATOR_SERVER = $Server
    $started = Start-Process -FilePath $program -WorkingDirectory $app -PassThru
    if ($started.WaitForExit(5000)) { Write-Output 'GNSTAGE:launch-exited' }
}
catch {
    Write-Output ('Installation failed: ' + $_.Exception.Message)
    exit 1
}
exit 0
