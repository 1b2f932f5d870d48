# Stand-in for the service cmdlets of Windows PowerShell (Get-Service, Start-Service, Stop-Service
# over the Service Control Manager), which PowerShell on Linux lacks: only the parameters and
# properties that the project's scripts use. The services are records in services.json in the
# folder named by $env:ZENRIZA_HYPERV_STATE (registered there by the run, as an installer registers
# a service): Name, DisplayName, StartType, BinaryPathName (the command line, as ImagePath), the
# Environment entries (NAME=value) the service gets beside the caller's, and the ProcessId while it
# runs. Start-Service runs the command line in its own session with no console, in the
# executable's folder; Stop-Service ends it as the service control manager stops a service
# (SIGTERM here) and waits until it is gone. A service is Running while its process runs.

. (Join-Path $PSScriptRoot '../StandInState.ps1')

$script:StandsInFor = 'Windows services: name, display name, start type, command line, environment and the process id while running'

function Find-ServiceRecord($Items, [string]$Name) {
    $found = @($Items | Where-Object { $_.Name -eq $Name })
    if ($found.Count -eq 0) { throw "Cannot find any service with service name '$Name'." }
    $found[0]
}

function Get-ServiceExecutable($Record) {
    if ($Record.BinaryPathName -match '^\s*"([^"]+)"') { return $Matches[1] }
    ($Record.BinaryPathName.Trim() -split '\s+')[0]
}

function Test-ServiceRunning($Record) {
    if (-not $Record.ProcessId) { return $false }
    # A process id counts only while it still runs the service's executable (not reused, not a zombie).
    try { $target = [IO.File]::ResolveLinkTarget("/proc/$($Record.ProcessId)/exe", $false) } catch { return $false }
    $null -ne $target -and $target.FullName -eq [IO.Path]::GetFullPath((Get-ServiceExecutable $Record))
}

function Get-ServiceStatus($Record) { if (Test-ServiceRunning $Record) { 'Running' } else { 'Stopped' } }

function Get-Service {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string[]]$Name)
    foreach ($serviceName in $Name) {
        try {
            $record = Find-ServiceRecord (Read-StandInState services) $serviceName
            $service = [PSCustomObject]@{ Name = $record.Name; DisplayName = $record.DisplayName; Status = Get-ServiceStatus $record; StartType = $record.StartType }
            # ServiceController.WaitForStatus: reads the status again until it is the desired one.
            $service | Add-Member -MemberType ScriptMethod -Name WaitForStatus -Value {
                param([string]$DesiredStatus, [TimeSpan]$Timeout)
                $deadline = [DateTime]::UtcNow + $Timeout
                while (($this.Status = Get-ServiceStatus (Find-ServiceRecord (Read-StandInState services) $this.Name)) -ne $DesiredStatus) {
                    if ([DateTime]::UtcNow -gt $deadline) { throw 'Time out has expired and the operation has not been completed.' }
                    Start-Sleep -Milliseconds 200
                }
            }
            $service
        }
        catch { $PSCmdlet.WriteError($_) }
    }
}

function Start-Service {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string[]]$Name)
    foreach ($serviceName in $Name) {
        try {
            Update-StandInState services $script:StandsInFor {
                param($items)
                $record = Find-ServiceRecord $items $serviceName
                if (Test-ServiceRunning $record) { return }
                $executable = Get-ServiceExecutable $record
                if (-not (Test-Path -LiteralPath $executable -PathType Leaf)) { throw "Service '$serviceName' cannot be started: the system cannot find the file '$executable'." }
                $start = [Diagnostics.ProcessStartInfo]::new('/bin/sh')
                # setsid keeps the process id of the background job, which the shell prints.
                foreach ($argument in '-c', "setsid $($record.BinaryPathName) </dev/null >/dev/null 2>&1 & echo `$!") { $start.ArgumentList.Add($argument) }
                $start.WorkingDirectory = Split-Path -Parent $executable
                $start.RedirectStandardOutput = $true
                foreach ($entry in @($record.Environment)) { $pair = $entry -split '=', 2; $start.Environment[$pair[0]] = $pair[1] }
                $shell = [Diagnostics.Process]::Start($start)
                $processId = [int]$shell.StandardOutput.ReadToEnd().Trim()
                $shell.WaitForExit()
                $record | Add-Member -Force -NotePropertyName ProcessId -NotePropertyValue $processId
            }
        }
        catch { $PSCmdlet.WriteError($_) }
    }
}

function Stop-Service {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string[]]$Name, [switch]$Force)
    foreach ($serviceName in $Name) {
        try {
            Update-StandInState services $script:StandsInFor {
                param($items)
                $record = Find-ServiceRecord $items $serviceName
                if (Test-ServiceRunning $record) {
                    & kill -s TERM $record.ProcessId
                    while (Test-ServiceRunning $record) { Start-Sleep -Milliseconds 200 }
                }
                $record | Add-Member -Force -NotePropertyName ProcessId -NotePropertyValue 0
            }
        }
        catch { $PSCmdlet.WriteError($_) }
    }
}

Export-ModuleMember -Function Get-Service, Start-Service, Stop-Service
