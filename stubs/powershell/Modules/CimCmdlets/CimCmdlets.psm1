# Stand-in for the Windows CimCmdlets module (Get-CimInstance), which PowerShell on Linux lacks:
# only the CIM classes and properties that the project's scripts read, filled from this machine
# (/proc/meminfo, the processor count).

function Read-MemInfoKb([string]$Key) {
    $line = Get-Content -LiteralPath '/proc/meminfo' | Where-Object { $_ -like "${Key}:*" } | Select-Object -First 1
    if (-not $line) { throw "/proc/meminfo has no $Key." }
    [long](($line -split '\s+')[1])
}

function Get-CimInstance {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string]$ClassName)
    try {
        switch ($ClassName) {
            'Win32_ComputerSystem' {
                [PSCustomObject]@{ NumberOfLogicalProcessors = [uint32][Environment]::ProcessorCount; TotalPhysicalMemory = [uint64](Read-MemInfoKb 'MemTotal') * 1KB }
            }
            'Win32_OperatingSystem' {
                # FreePhysicalMemory counts kilobytes, as on Windows.
                [PSCustomObject]@{ FreePhysicalMemory = [uint64](Read-MemInfoKb 'MemAvailable') }
            }
            default { throw "Invalid class: $ClassName" }
        }
    }
    catch { $PSCmdlet.WriteError($_) }
}

Export-ModuleMember -Function Get-CimInstance
