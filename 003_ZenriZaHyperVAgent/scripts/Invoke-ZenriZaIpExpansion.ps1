# ZenriZa IP expansion worker, run by IpExpansionExecutor from the management script's folder.
# stdin: one JSON request. {"command":"inspect","vm","vmId","nic"} answers the live VM and its
# adapter as {vmName, hyperVVmId, state, adapterName, macAddress}. {"command":"apply", ...,
# "actual":<adapter MAC>, "expected":<primary IPv4>, "username", "password", "desired":[{ipAddress,
# prefixLength}]} adds the desired addresses, static and persistent, to the guest's adapter of that
# MAC over PowerShell Direct and answers {"success":true,"persistence":..} or {"success":false,
# "code":..,"rollbackSucceeded":..}. stdout: that one JSON document. A request it cannot read or a VM
# or adapter it cannot find exits 1 with the error on stderr. Written for Windows PowerShell 5.1.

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
        'apply' {
            $password = New-Object System.Security.SecureString
            foreach ($character in ([string]$request.password).ToCharArray()) { $password.AppendChar($character) }
            $credential = New-Object System.Management.Automation.PSCredential([string]$request.username, $password)
            try {
                $answer = Invoke-Command -VMId $request.vmId -Credential $credential -ErrorAction Stop -ArgumentList ([string]$request.actual), ([string]$request.expected), @($request.desired) -ScriptBlock {
                    param($mac, $expected, $desired)
                    $ErrorActionPreference = 'Stop'
                    function Refuse([string]$Code, [bool]$RolledBack) { [pscustomobject]@{ success = $false; code = $Code; rollbackSucceeded = $RolledBack } }
                    $adapter = Get-NetAdapter | Where-Object { ($_.MacAddress -replace '[-:]', '') -eq ($mac -replace '[-:]', '') } | Select-Object -First 1
                    if (-not $adapter) { return Refuse 'IP_EXPANSION_PRIMARY_MISMATCH' $true }
                    $current = @(Get-NetIPAddress -InterfaceAlias $adapter.Name)
                    $primary = $current | Where-Object { $_.IPAddress -eq $expected } | Select-Object -First 1
                    if (-not $primary) { return Refuse 'IP_EXPANSION_PRIMARY_MISMATCH' $true }
                    if ([string]$primary.PrefixOrigin -ne 'Manual') { return Refuse 'IP_EXPANSION_STATIC_IP_REQUIRED' $true }
                    $missing = @()
                    foreach ($item in $desired) {
                        $existing = $current | Where-Object { $_.IPAddress -eq $item.ipAddress } | Select-Object -First 1
                        if (-not $existing) { $missing += $item }
                        elseif ([int]$existing.PrefixLength -ne [int]$item.prefixLength) { return Refuse 'IP_EXPANSION_PREFIX_CONFLICT' $true }
                    }
                    # Added addresses keep the primary as the source address; New-NetIPAddress keeps
                    # them in the active and the persistent store.
                    $added = @()
                    try {
                        foreach ($item in $missing) {
                            New-NetIPAddress -InterfaceAlias $adapter.Name -IPAddress $item.ipAddress -PrefixLength $item.prefixLength -SkipAsSource $true | Out-Null
                            $added += $item.ipAddress
                        }
                        $present = @(Get-NetIPAddress -InterfaceAlias $adapter.Name | ForEach-Object { $_.IPAddress })
                        foreach ($item in $desired) { if ($present -notcontains $item.ipAddress) { throw "$($item.ipAddress) is not on $($adapter.Name)." } }
                        [pscustomobject]@{ success = $true; persistence = 'PersistentStore' }
                    }
                    catch {
                        $rolledBack = $true
                        foreach ($address in $added) {
                            try { Remove-NetIPAddress -InterfaceAlias $adapter.Name -IPAddress $address -Confirm:$false } catch { $rolledBack = $false }
                        }
                        Refuse 'IP_EXPANSION_GUEST_FAILED' $rolledBack
                    }
                }
            }
            catch {
                # The guest was not reached or refused the credential: nothing in it changed.
                $answer = [ordered]@{ success = $false; code = 'IP_EXPANSION_GUEST_FAILED'; rollbackSucceeded = $true }
            }
        }
        default { throw "IP_EXPANSION_COMMAND_UNSUPPORTED: '$($request.command)'." }
    }
    [Console]::Out.WriteLine((ConvertTo-Json -InputObject $answer -Depth 5 -Compress))
}
catch {
    [Console]::Error.WriteLine($_.Exception.Message)
    exit 1
}
