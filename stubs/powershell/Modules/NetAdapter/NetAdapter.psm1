# Stand-in for the Windows NetAdapter module (Get-NetAdapter), which PowerShell on Linux lacks: this
# machine's network interfaces from /sys/class/net, without the loopback (Windows lists none).
# Physical adapters are those backed by a device; the description is the device's driver (or the
# kind of a virtual interface), numbered "#2", "#3", ... where several share one, as on Windows.
# Status: Disabled when the interface is down by administration, Up when its link is up,
# Disconnected otherwise.

function Get-NetAdapter {
    [CmdletBinding()]
    param([Parameter(Position = 0)][string[]]$Name, [switch]$Physical)
    try {
        $seen = @{}
        $adapters = foreach ($interface in (Get-ChildItem -LiteralPath '/sys/class/net' | Sort-Object { [int](Get-Content -LiteralPath "$($_.FullName)/ifindex") })) {
            $path = $interface.FullName
            if ((Get-Content -LiteralPath "$path/type") -eq '772') { continue }
            $device = Test-Path -LiteralPath "$path/device"
            $kind = if ($device -and (Test-Path -LiteralPath "$path/device/driver")) { (Get-Item -LiteralPath "$path/device/driver").LinkTarget | Split-Path -Leaf }
                    else { ((Get-Content -LiteralPath "$path/uevent") -match '^DEVTYPE=' -replace '^DEVTYPE=', '' | Select-Object -First 1) }
            if (-not $kind) { $kind = 'virtual' }
            $seen[$kind] = 1 + [int]$seen[$kind]
            if ($Physical -and -not $device) { continue }
            $flags = [Convert]::ToInt32((Get-Content -LiteralPath "$path/flags"), 16)
            [PSCustomObject]@{
                Name = $interface.Name
                InterfaceDescription = $kind + $(if ($seen[$kind] -gt 1) { " #$($seen[$kind])" })
                ifIndex = [int](Get-Content -LiteralPath "$path/ifindex")
                MacAddress = (Get-Content -LiteralPath "$path/address").ToUpperInvariant().Replace(':', '-')
                Status = $(if (-not ($flags -band 1)) { 'Disabled' } elseif ((Get-Content -LiteralPath "$path/operstate") -eq 'up') { 'Up' } else { 'Disconnected' })
            }
        }
        if (-not $Name) { return $adapters }
        foreach ($adapterName in $Name) {
            $found = @($adapters | Where-Object Name -eq $adapterName)
            if ($found.Count -eq 0) { throw "No MSFT_NetAdapter objects found with property 'Name' equal to '$adapterName'.  Verify the value of the property and retry." }
            $found
        }
    }
    catch { $PSCmdlet.WriteError($_) }
}

Export-ModuleMember -Function Get-NetAdapter
