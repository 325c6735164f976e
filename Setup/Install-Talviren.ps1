# Talviren Amt: installs the client into the user's programs folder (Windows PowerShell 5.1).
# Setup.exe extracts this script beside Talviren-Amt.exe and talviren.ico and runs it with -Update.
param([switch]$Update)
$ErrorActionPreference = 'Stop'
$source = Split-Path -Parent $MyInvocation.MyCommand.Path
$target = Join-Path $env:LOCALAPPDATA 'Programs\Talviren Amt'
$program = Join-Path $target 'Talviren-Amt.exe'
try {
    if (Get-Process -Name 'Talviren-Amt' -ErrorAction SilentlyContinue) {
        [Console]::Error.WriteLine('Talviren Amt läuft noch. Bitte das Programm schließen und die Installation erneut starten.')
        exit 2
    }
    $offered = [Reflection.AssemblyName]::GetAssemblyName((Join-Path $source 'Talviren-Amt.exe')).Version
    if (Test-Path -LiteralPath $program) {
        $installed = [Reflection.AssemblyName]::GetAssemblyName($program).Version
        if ($installed -gt $offered) {
            [Console]::Error.WriteLine("Eine neuere Version ($installed) von Talviren Amt ist bereits installiert.")
            exit 3
        }
    }
    New-Item -ItemType Directory -Force -Path $target | Out-Null
    foreach ($file in 'Talviren-Amt.exe', 'talviren.ico') { Copy-Item -LiteralPath (Join-Path $source $file) -Destination $target -Force }
    $shortcut = (New-Object -ComObject WScript.Shell).CreateShortcut((Join-Path ([Environment]::GetFolderPath('Programs')) 'Talviren Amt.lnk'))
    $shortcut.TargetPath = $program
    $shortcut.WorkingDirectory = $target
    $shortcut.IconLocation = Join-Path $target 'talviren.ico'
    $shortcut.Description = 'Talviren Stadtbüro'
    $shortcut.Save()
    # -Update: the client closed itself for this update, so it is started again.
    if ($Update) { Start-Process -FilePath $program -WorkingDirectory $target }
    exit 0
}
catch {
    [Console]::Error.WriteLine($_.Exception.Message)
    exit 1
}
