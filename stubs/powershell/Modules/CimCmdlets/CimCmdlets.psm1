# Stand-in for the Windows CimCmdlets module (Get-CimInstance), which PowerShell on Linux lacks:
# only the CIM classes and properties that the project's scripts read, filled from this machine
# (/proc/meminfo, /proc/stat, /proc/cpuinfo, the DMI names, the OS description, the processes in
# /proc, the kernel modules in /sys/module). Hyper-V's classes (its virtualization namespace and
# performance counters) come from the Hyper-V stand-in, which holds the VMs.

function Read-MemInfoKb([string]$Key) {
    $line = Get-Content -LiteralPath '/proc/meminfo' | Where-Object { $_ -like "${Key}:*" } | Select-Object -First 1
    if (-not $line) { throw "/proc/meminfo has no $Key." }
    [long](($line -split '\s+')[1])
}

function Read-DmiName([string]$Name) {
    $path = "/sys/class/dmi/id/$Name"
    if (Test-Path -LiteralPath $path) { (Get-Content -LiteralPath $path -Raw).Trim() }
}

# Busy and total jiffies of each logical processor, from the cpuN lines of /proc/stat.
function Read-CpuTimes {
    $times = @{}
    foreach ($line in (Get-Content -LiteralPath '/proc/stat' | Where-Object { $_ -match '^cpu\d+ ' })) {
        $fields = @($line -split '\s+')
        $values = @($fields[1..($fields.Count - 1)] | ForEach-Object { [long]$_ })
        $total = ($values | Measure-Object -Sum).Sum
        # idle and iowait are the 4th and 5th values.
        $times[[int]$fields[0].Substring(3)] = [pscustomobject]@{ Busy = $total - $values[3] - $values[4]; Total = $total }
    }
    $times
}

# One Win32_Processor per physical package; LoadPercentage is the load of its logical processors
# averaged over the last second, as on Windows.
function Get-Win32Processor {
    $packages = [ordered]@{}
    foreach ($block in ((Get-Content -LiteralPath '/proc/cpuinfo' -Raw) -split '\n\s*\n' | Where-Object { $_ -match '(?m)^processor\s*:' })) {
        $fields = @{}
        foreach ($line in ($block -split '\n')) { if ($line -match '^([^:]+?)\s*:\s*(.*)$') { $fields[$Matches[1]] = $Matches[2] } }
        $package = if ($fields.ContainsKey('physical id')) { $fields['physical id'] } else { '0' }
        if (-not $packages.Contains($package)) { $packages[$package] = [pscustomobject]@{ Name = $fields['model name']; Cpus = @() } }
        $packages[$package].Cpus += [int]$fields['processor']
    }
    $before = Read-CpuTimes
    Start-Sleep -Seconds 1
    $after = Read-CpuTimes
    foreach ($package in $packages.Values) {
        # /proc/cpuinfo of some architectures names no model; lscpu then knows it.
        $name = if ($package.Name) { $package.Name } else { ((& lscpu 2>$null) -match '^Model name:' | Select-Object -First 1) -replace '^Model name:\s*', '' }
        $busy = 0L; $total = 0L
        foreach ($cpu in $package.Cpus) {
            if ($before.ContainsKey($cpu) -and $after.ContainsKey($cpu)) {
                $busy += $after[$cpu].Busy - $before[$cpu].Busy
                $total += $after[$cpu].Total - $before[$cpu].Total
            }
        }
        [PSCustomObject]@{
            Name = $name
            NumberOfLogicalProcessors = [uint32]$package.Cpus.Count
            LoadPercentage = [uint16]$(if ($total -gt 0) { [Math]::Round(100.0 * $busy / $total) } else { 0 })
        }
    }
}

# A WQL filter of the one form the scripts send: Property='value', with \ before a quote or a
# backslash in the value, as WQL escapes them.
function Test-WqlFilter($Instance, [string]$Filter) {
    if (-not $Filter) { return $true }
    if ($Filter -notmatch "^\s*(\w+)\s*=\s*'((?:[^'\\]|\\.)*)'\s*$") { throw "Invalid query: $Filter" }
    [string]$Instance.($Matches[1]) -eq ($Matches[2] -replace '\\(.)', '$1')
}

# One Win32_Process per process in /proc. Name is the file name of its executable, with the .exe that
# Windows names executables with; a kernel thread, which has none, goes by its command name.
function Get-Win32Process {
    foreach ($process in [IO.Directory]::GetDirectories('/proc')) {
        if ($process -notmatch '/(\d+)$') { continue }
        $processId = [uint32]$Matches[1]
        try {
            $executable = [IO.FileInfo]::new("$process/exe").LinkTarget
            $name = if ($executable) { [IO.Path]::GetFileName(($executable -replace ' \(deleted\)$', '')) } else { [IO.File]::ReadAllText("$process/comm").Trim() }
        }
        catch { continue }
        if ($executable -and -not [IO.Path]::HasExtension($name)) { $name += '.exe' }
        [PSCustomObject]@{ Name = $name; ProcessId = $processId }
    }
}

# One Win32_SystemDriver per kernel module: a loadable one (with an initstate) is started on demand
# and runs while live; a built-in one starts with the kernel.
function Get-Win32SystemDriver {
    foreach ($module in [IO.Directory]::GetDirectories('/sys/module')) {
        $name = [IO.Path]::GetFileName($module)
        $initState = if ([IO.File]::Exists("$module/initstate")) { [IO.File]::ReadAllText("$module/initstate").Trim() }
        [PSCustomObject]@{
            Name = $name; DisplayName = $name; PathName = $null
            StartMode = $(if ($initState) { 'Manual' } else { 'Boot' })
            State = $(if (-not $initState -or $initState -eq 'live') { 'Running' } elseif ($initState -eq 'coming') { 'Start Pending' } else { 'Stop Pending' })
        }
    }
}

function Get-CimInstance {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string]$ClassName, [string]$Namespace = 'root/cimv2', [string]$Filter)
    try {
        switch ($ClassName) {
            'Win32_ComputerSystem' {
                [PSCustomObject]@{
                    Manufacturer = Read-DmiName 'sys_vendor'
                    Model = Read-DmiName 'product_name'
                    NumberOfLogicalProcessors = [uint32][Environment]::ProcessorCount
                    TotalPhysicalMemory = [uint64](Read-MemInfoKb 'MemTotal') * 1KB
                }
            }
            'Win32_OperatingSystem' {
                $bootSeconds = [long]((Get-Content -LiteralPath '/proc/stat' | Where-Object { $_ -like 'btime *' }) -split '\s+')[1]
                # Memory sizes count kilobytes, as on Windows.
                [PSCustomObject]@{
                    Caption = [Runtime.InteropServices.RuntimeInformation]::OSDescription
                    Version = [Environment]::OSVersion.Version.ToString()
                    LastBootUpTime = [DateTimeOffset]::FromUnixTimeSeconds($bootSeconds).LocalDateTime
                    TotalVisibleMemorySize = [uint64](Read-MemInfoKb 'MemTotal')
                    FreePhysicalMemory = [uint64](Read-MemInfoKb 'MemAvailable')
                }
            }
            'Win32_Processor' { Get-Win32Processor }
            { $_ -like 'Msvm_*' -or $_ -like 'Win32_Perf*Data_*' } {
                Import-Module Hyper-V -ErrorAction Stop
                Get-HvCimInstance -Namespace $Namespace -ClassName $ClassName | Where-Object { Test-WqlFilter $_ $Filter }
            }
            'Win32_Process' { Get-Win32Process | Where-Object { Test-WqlFilter $_ $Filter } }
            'Win32_SystemDriver' { Get-Win32SystemDriver | Where-Object { Test-WqlFilter $_ $Filter } }
            default { throw "Invalid class: $ClassName" }
        }
    }
    catch { $PSCmdlet.WriteError($_) }
}

Export-ModuleMember -Function Get-CimInstance
