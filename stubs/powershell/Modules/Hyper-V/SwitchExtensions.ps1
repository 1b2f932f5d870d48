# Part of the Hyper-V stand-in: Get-VMSwitchExtension, the extensions bound to a virtual switch.
# Extension drivers are devices and none is installed on this machine, so a switch that exists
# has none; a switch that does not exist is an error, as with Get-VMSwitch.

function Get-VMSwitchExtension {
    [CmdletBinding()]
    param([Parameter(Mandatory)][string]$VMSwitchName)
    Invoke-HvCmdlet $PSCmdlet { Get-VMSwitch -Name $VMSwitchName -ErrorAction Stop | Out-Null }
}

Export-ModuleMember -Function Get-VMSwitchExtension
