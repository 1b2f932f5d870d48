# ZenriZa IP expansion worker, run by IpExpansionExecutor from the management script's folder.
# stdin: one JSON request. {"command":"inspect","vm","vmId","nic"} answers the live VM and its
# adapter as {vmName, hyperVVmId, state, adapterName, macAddress}. stdout: that one JSON document.
# A request it cannot read or a VM or adapter it cannot find exits 1 with the error on stderr.
# Written for Windows PowerShell 5.1.

$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'
$utf8 = New-Object System.Text.UTF8Encoding($false)
[Console]::InputEncoding = $utf8
[Console]::OutputEncoding = $utf8

try {
    $request = [Console]::In.ReadToEnd() | ConvertFrom-Json
    Import-Module Hyper-V -ErrorAction Stop
    switch ([string]$request.command) {
        'inspect' {
            $vm = Get-VM -Name ([string]$request.vm) -ErrorAction Stop | Select-Object -First 1
            $adapter = Get-VMNetworkAdapter -VMName $vm.Name -ErrorAction Stop | Where-Object { $_.Name -eq [string]$request.nic } | Select-Object -First 1
            if (-not $adapter) { throw "IP_EXPANSION_ADAPTER_MISSING: $($vm.Name) has no network adapter '$($request.nic)'." }
            $answer = [ordered]@{ vmName = $vm.Name; hyperVVmId = [string]$vm.Id; state = [string]$vm.State; adapterName = $adapter.Name; macAddress = $adapter.MacAddress }
        }
        default { throw "IP_EXPANSION_COMMAND_UNSUPPORTED: '$($request.command)'." }
    }
    [Console]::Out.WriteLine((ConvertTo-Json -InputObject $answer -Depth 5 -Compress))
}
catch {
    [Console]::Error.WriteLine($_.Exception.Message)
    exit 1
}
