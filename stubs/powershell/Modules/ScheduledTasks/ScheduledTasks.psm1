# Stand-in for the Windows ScheduledTasks module (Get-ScheduledTask), which PowerShell on Linux
# lacks. This machine has no Task Scheduler and nothing here registers a task (the agent runs as a
# service, see the Services stand-in), so every task asked for is not found, with the error that
# Windows gives for a missing task.

function Get-ScheduledTask {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string[]]$TaskName)
    foreach ($name in $TaskName) {
        $PSCmdlet.WriteError([Management.Automation.ErrorRecord]::new(
            [Management.Automation.ItemNotFoundException]::new("No MSFT_ScheduledTask objects found with property 'TaskName' equal to '$name'.  Verify the value of the property and retry."),
            'CmdletizationQuery_NotFound_TaskName,Get-ScheduledTask', 'ObjectNotFound', $name))
    }
}

Export-ModuleMember -Function Get-ScheduledTask
