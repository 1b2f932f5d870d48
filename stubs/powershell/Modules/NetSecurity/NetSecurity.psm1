# Stand-in for the Windows NetSecurity module (the Windows Firewall rule cmdlets), which PowerShell on
# Linux lacks: New-, Get- and Remove-NetFirewallRule with the parameters the project's scripts use.
# The rules are records in firewall-rules.json in the folder named by $env:ZENRIZA_HYPERV_STATE;
# they are kept, listed and removed there and not applied to this machine's own firewall. Each new
# rule gets a unique Name ({guid}), as Windows gives it; display names may repeat.

. (Join-Path $PSScriptRoot '../StandInState.ps1')

$script:StandsInFor = 'Windows Firewall rules: name, display name, direction, action, protocol, local port, remote address and profile'

function New-NetFirewallRule {
    [CmdletBinding()]
    param(
        [Parameter(Mandatory)][string]$DisplayName,
        [ValidateSet('Inbound', 'Outbound')][string]$Direction = 'Inbound',
        [ValidateSet('Allow', 'Block')][string]$Action = 'Allow',
        [string]$Protocol = 'Any',
        [string[]]$LocalPort = @('Any'),
        [string[]]$RemoteAddress = @('Any'),
        [string]$Profile = 'Any')
    try {
        $rule = [PSCustomObject]@{
            Name = '{' + [guid]::NewGuid() + '}'; DisplayName = $DisplayName; Enabled = 'True'; Direction = $Direction; Action = $Action
            Protocol = $Protocol; LocalPort = $LocalPort; RemoteAddress = $RemoteAddress; Profile = $Profile
        }
        Update-StandInState firewall-rules $script:StandsInFor { param($items) $items.Add($rule) }
        $rule
    }
    catch { $PSCmdlet.WriteError($_) }
}

function Get-NetFirewallRule {
    [CmdletBinding()]
    param([string[]]$DisplayName)
    try {
        $rules = Read-StandInState firewall-rules
        if (-not $DisplayName) { return $rules }
        foreach ($name in $DisplayName) {
            $found = @($rules | Where-Object DisplayName -eq $name)
            if ($found.Count -eq 0) { throw "No MSFT_NetFirewallRule objects found with property 'DisplayName' equal to '$name'.  Verify the value of the property and retry." }
            $found
        }
    }
    catch { $PSCmdlet.WriteError($_) }
}

function Remove-NetFirewallRule {
    [CmdletBinding()]
    param([Parameter(Mandatory, ValueFromPipeline)][object[]]$InputObject)
    process {
        try {
            $names = @($InputObject | ForEach-Object Name)
            Update-StandInState firewall-rules $script:StandsInFor {
                param($items)
                foreach ($name in $names) {
                    if ($items.RemoveAll({ param($rule) $rule.Name -eq $name }) -eq 0) { throw "No MSFT_NetFirewallRule objects found with property 'Name' equal to '$name'." }
                }
            }
        }
        catch { $PSCmdlet.WriteError($_) }
    }
}

Export-ModuleMember -Function New-NetFirewallRule, Get-NetFirewallRule, Remove-NetFirewallRule
