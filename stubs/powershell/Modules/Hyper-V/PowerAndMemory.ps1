# Stand-in for Hyper-V's Restart-VM and Set-VMMemory (part of the Hyper-V stand-in module, dot-sourced
# by Hyper-V.psm1). Restart-VM is Hyper-V's hard restart: the VM is turned off and started again
# through Stop-VM and Start-VM, so its guest boots anew. Startup memory, like the processor count,
# changes only while the VM is off.

function Restart-VM {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string]$Name, [switch]$Force)
    Invoke-HvCmdlet $PSCmdlet {
        foreach ($vm in (Find-HvVm (Read-HvState vms) $Name)) { if ($vm.State -ne 'Running') { throw "'$($vm.Name)' is $($vm.State) and cannot be restarted." } }
        Stop-VM -Name $Name -TurnOff -Force -ErrorAction Stop
        Start-VM -Name $Name -ErrorAction Stop
    }
}

function Set-VMMemory {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string]$VMName, [Parameter(Mandatory)][long]$StartupBytes)
    Invoke-HvCmdlet $PSCmdlet {
        if ($StartupBytes % 2MB -ne 0) { throw "The startup memory must be a multiple of 2 MB; $StartupBytes bytes is not." }
        Update-HvVm $VMName {
            param($vm)
            if ($vm.State -ne 'Off') { throw "The startup memory of '$($vm.Name)' can only change while it is off." }
            $vm.MemoryStartup = $StartupBytes
        }
    }
}

Export-ModuleMember -Function Restart-VM, Set-VMMemory
