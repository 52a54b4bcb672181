<#
    Install-CortexRemote.ps1: run on a Windows device by Cortex Device Manager's Install, which
    uploads it with the payload zip to C:\Windows\Temp. Stops a running server, unpacks the
    payload (main.exe, cortex-run.cmd, frontend-example\, defaults\) into InstallDir, provisions it
    unless -NoProvision (the admin password arrives as one line on standard input unless
    -NoPassword), opens -Port in the firewall and registers the "Cortex Server" task that starts
    the server at boot as SYSTEM, then starts it. Exit code 0 on success, non-zero on failure.
#>
param(
    [Parameter(Mandatory = $true)] [string] $ZipPath,
    [string] $InstallDir = 'C:\ProgramData\Cortex',
    [int] $Port = 8000,
    [string] $ProvisionArgs = '',
    [switch] $NoProvision,
    [switch] $NoPassword
)

$TaskName = 'Cortex Server'
$Main = Join-Path $InstallDir 'main.exe'

function Fail([string] $message) {
    [Console]::Error.WriteLine('Install-CortexRemote: ' + $message)
    exit 1
}

try {
    Write-Output 'Stopping a running Cortex server'
    $null = schtasks /End /TN $TaskName 2>&1
    Stop-Process -Name main -Force -ErrorAction SilentlyContinue
    Start-Sleep -Seconds 1

    Write-Output "Unpacking $ZipPath into $InstallDir"
    New-Item -ItemType Directory -Force -Path $InstallDir -ErrorAction Stop | Out-Null
    foreach ($folder in 'frontend-example', 'defaults') {
        Remove-Item -Recurse -Force -ErrorAction SilentlyContinue (Join-Path $InstallDir $folder)
    }
    Expand-Archive -Path $ZipPath -DestinationPath $InstallDir -Force -ErrorAction Stop
    if (-not (Test-Path $Main)) { Fail "the payload has no main.exe" }

    if (-not $NoProvision) {
        Write-Output 'Writing the configuration'
        $start = New-Object System.Diagnostics.ProcessStartInfo
        $start.FileName = $Main
        $start.Arguments = "--provision --work-dir `"$InstallDir`" $ProvisionArgs"
        $start.WorkingDirectory = $InstallDir
        $start.UseShellExecute = $false
        $start.RedirectStandardInput = $true
        $provision = [System.Diagnostics.Process]::Start($start)
        if (-not $NoPassword) { $provision.StandardInput.WriteLine([Console]::In.ReadLine()) }
        $provision.StandardInput.Close()
        $provision.WaitForExit()
        if ($provision.ExitCode -ne 0) { Fail ("main.exe --provision failed with exit code " + $provision.ExitCode) }
    }

    Write-Output "Allowing TCP port $Port through the firewall"
    $null = netsh advfirewall firewall delete rule name="$TaskName" 2>&1
    netsh advfirewall firewall add rule name="$TaskName" dir=in action=allow protocol=TCP localport=$Port | Out-Null
    if ($LASTEXITCODE -ne 0) { Fail "netsh could not add the firewall rule" }

    Write-Output "Registering the '$TaskName' task"
    $action = New-ScheduledTaskAction -Execute $Main -Argument "--work-dir `"$InstallDir`"" -WorkingDirectory $InstallDir
    $trigger = New-ScheduledTaskTrigger -AtStartup
    $principal = New-ScheduledTaskPrincipal -UserId 'SYSTEM' -LogonType ServiceAccount -RunLevel Highest
    $settings = New-ScheduledTaskSettingsSet -ExecutionTimeLimit ([TimeSpan]::Zero) -AllowStartIfOnBatteries -DontStopIfGoingOnBatteries
    Register-ScheduledTask -TaskName $TaskName -Action $action -Trigger $trigger -Principal $principal `
        -Settings $settings -Force -ErrorAction Stop | Out-Null
    Start-ScheduledTask -TaskName $TaskName -ErrorAction Stop
    Write-Output 'Cortex is installed and running'
    exit 0
}
catch {
    Fail $_.Exception.Message
}
