# Stand-in for the Windows NetTCPIP module, which PowerShell on Linux lacks: Get-NetIPAddress and
# Get-NetRoute (IPv4) and Get-NetTCPConnection, with the properties the project's scripts read,
# from this machine (its interfaces, /proc/net/route, /proc/net/tcp and tcp6, and the sockets that
# each process in /proc holds). Interface indexes are the kernel's, as Get-NetAdapter reports them.
# A query that matches nothing is an error, as on Windows.

function Write-NotFound($Cmdlet, [string]$Class, [string]$Property, [string]$Value) {
    $Cmdlet.WriteError([Management.Automation.ErrorRecord]::new(
        [Management.Automation.ItemNotFoundException]::new("No $Class objects found with property '$Property' equal to '$Value'.  Verify the value of the property and retry."),
        "CmdletizationQuery_NotFound_$Property", 'ObjectNotFound', $Value))
}

function Get-NetIPAddress {
    [CmdletBinding()]
    param([ValidateSet('IPv4')][string]$AddressFamily = 'IPv4')
    foreach ($interface in [Net.NetworkInformation.NetworkInterface]::GetAllNetworkInterfaces()) {
        foreach ($unicast in $interface.GetIPProperties().UnicastAddresses | Where-Object { $_.Address.AddressFamily -eq 'InterNetwork' }) {
            [PSCustomObject]@{
                IPAddress = $unicast.Address.ToString()
                InterfaceIndex = [int](Get-Content -LiteralPath "/sys/class/net/$($interface.Name)/ifindex")
                InterfaceAlias = $interface.Name
                PrefixLength = $unicast.PrefixLength
                AddressFamily = $AddressFamily
            }
        }
    }
}

function Get-NetRoute {
    [CmdletBinding()]
    param([ValidateSet('IPv4')][string]$AddressFamily = 'IPv4', [string]$DestinationPrefix)
    # /proc/net/route: Iface Destination Gateway Flags RefCnt Use Metric Mask ..., addresses in hex,
    # least significant byte first.
    $routes = foreach ($line in (Get-Content -LiteralPath '/proc/net/route' | Select-Object -Skip 1)) {
        $fields = $line -split '\s+'
        $address = { param($hex) [Net.IPAddress]::new([Convert]::ToUInt32($hex, 16)).ToString() }
        $mask = [Convert]::ToUInt32($fields[7], 16)
        [PSCustomObject]@{
            DestinationPrefix = (& $address $fields[1]) + '/' + [Numerics.BitOperations]::PopCount($mask)
            NextHop = & $address $fields[2]
            InterfaceIndex = [int](Get-Content -LiteralPath "/sys/class/net/$($fields[0])/ifindex")
            InterfaceAlias = $fields[0]
            RouteMetric = [int]$fields[6]
            AddressFamily = $AddressFamily
        }
    }
    if (-not $DestinationPrefix) { return $routes }
    $found = @($routes | Where-Object DestinationPrefix -eq $DestinationPrefix)
    if ($found.Count -eq 0) { Write-NotFound $PSCmdlet 'MSFT_NetRoute' 'DestinationPrefix' $DestinationPrefix }
    $found
}

# The state names of Windows for the kernel's TCP states (01 to 0B).
$script:TcpStates = @('', 'Established', 'SynSent', 'SynReceived', 'FinWait1', 'FinWait2', 'TimeWait', 'Closed', 'CloseWait', 'LastAck', 'Listen', 'Closing')

function Get-NetTCPConnection {
    [CmdletBinding()]
    param([string]$State)
    $connections = foreach ($table in '/proc/net/tcp', '/proc/net/tcp6') {
        if (-not (Test-Path -LiteralPath $table)) { continue }
        foreach ($line in (Get-Content -LiteralPath $table | Select-Object -Skip 1)) {
            $fields = ($line.Trim() -split '\s+')
            $endpoint = {
                param($text)
                $hex, $port = $text -split ':'
                # 32-bit words in host order (little-endian here), each written as 8 hex digits.
                $bytes = [byte[]]@(for ($i = 0; $i -lt $hex.Length; $i += 8) { $word = [Convert]::ToUInt32($hex.Substring($i, 8), 16); [BitConverter]::GetBytes($word) })
                [Net.IPAddress]::new($bytes).ToString(), [Convert]::ToUInt16($port, 16)
            }
            $local = & $endpoint $fields[1]
            $remote = & $endpoint $fields[2]
            [PSCustomObject]@{
                LocalAddress = $local[0]; LocalPort = $local[1]; RemoteAddress = $remote[0]; RemotePort = $remote[1]
                State = $script:TcpStates[[Convert]::ToInt32($fields[3], 16)]
                Inode = $fields[9]
            }
        }
    }
    if ($State) { $connections = @($connections | Where-Object State -eq $State) }
    if (@($connections).Count -eq 0) { Write-NotFound $PSCmdlet 'MSFT_NetTCPConnection' 'State' $State; return }
    # The owning process is the one that holds the socket's inode among its open files.
    $owners = @{}
    foreach ($process in [IO.Directory]::GetDirectories('/proc')) {
        if ($process -notmatch '/(\d+)$') { continue }
        $processId = [int]$Matches[1]
        # A process may end, or keep its files from this one, while it is read.
        try { $files = [IO.Directory]::GetFiles("$process/fd") } catch { continue }
        foreach ($file in $files) {
            $target = try { [IO.FileInfo]::new($file).LinkTarget } catch { $null }
            if ($target -match '^socket:\[(\d+)\]$') { $owners[$Matches[1]] = $processId }
        }
    }
    foreach ($connection in $connections) {
        [PSCustomObject]@{
            LocalAddress = $connection.LocalAddress; LocalPort = $connection.LocalPort
            RemoteAddress = $connection.RemoteAddress; RemotePort = $connection.RemotePort
            State = $connection.State; OwningProcess = [int]$owners[$connection.Inode]
        }
    }
}

Export-ModuleMember -Function Get-NetIPAddress, Get-NetRoute, Get-NetTCPConnection
