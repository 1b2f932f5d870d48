# ZenriZa Hyper-V helpers shared by the agent's worker scripts: the JSON line protocol that the
# agent reads from stdout, the template hash check, folder name checks, the wait for a started
# guest, rollback of what a failed run made, and error output with secrets removed. Written for
# Windows PowerShell 5.1; runs unchanged on PowerShell 7.

$script:RollbackSteps = New-Object System.Collections.ArrayList

function Write-ZenriZaLine {
    param([Parameter(Mandatory = $true)]$InputObject)
    [Console]::Out.WriteLine((ConvertTo-Json -InputObject $InputObject -Depth 8 -Compress))
    [Console]::Out.Flush()
}

# One progress line: {"type":"progress","stage":..,"progress":..,"message":..}.
function Write-ZenriZaProgress {
    param([Parameter(Mandatory = $true)][string]$Stage, [Parameter(Mandatory = $true)][int]$Progress, [string]$Message)
    $line = [ordered]@{ type = 'progress'; stage = $Stage; progress = $Progress }
    if ($Message) { $line.message = $Message }
    Write-ZenriZaLine $line
}

# The result line: {"type":"result","result":..}; the agent keeps the last one it reads.
function Write-ZenriZaResult {
    param([Parameter(Mandatory = $true)]$Result)
    Write-ZenriZaLine ([ordered]@{ type = 'result'; result = $Result })
}

function Assert-ZenriZaSha256 {
    param([Parameter(Mandatory = $true)][string]$Path, [Parameter(Mandatory = $true)][string]$ExpectedSha256)
    $actual = (Get-FileHash -LiteralPath $Path -Algorithm SHA256 -ErrorAction Stop).Hash
    if (-not $actual.Equals($ExpectedSha256.Trim(), [StringComparison]::OrdinalIgnoreCase)) {
        throw "TEMPLATE_HASH_MISMATCH: the SHA-256 of '$Path' is $($actual.ToLowerInvariant()), the template catalog expects $($ExpectedSha256.Trim().ToLowerInvariant())."
    }
}

# Fails with $Code unless $Value can name one folder (no separator, not '.' or '..').
function Assert-ZenriZaFolderName {
    param([string]$Value, [Parameter(Mandatory = $true)][string]$Code)
    if (-not $Value -or $Value -in @('.', '..') -or $Value.IndexOfAny([char[]]([IO.Path]::GetInvalidFileNameChars() + [char[]]'/\')) -ge 0) {
        throw "${Code}: '$Value' cannot name a folder."
    }
}

# Waits until the started VM's guest answers its heartbeat and returns the VM; fails when the VM
# stops running or no heartbeat comes within the timeout.
function Wait-ZenriZaGuestReady {
    param([Parameter(Mandatory = $true)][string]$VmName, [Parameter(Mandatory = $true)][int]$TimeoutMinutes)
    $deadline = (Get-Date).AddMinutes($TimeoutMinutes)
    while ($true) {
        $vm = Get-VM -Name $VmName -ErrorAction Stop
        if ([string]$vm.State -ne 'Running') { throw "GUEST_NOT_RUNNING: $VmName is $($vm.State) while waiting for the guest." }
        if ([string]$vm.Heartbeat -like 'Ok*') { return $vm }
        if ((Get-Date) -ge $deadline) { throw "GUEST_READY_TIMEOUT: the guest of $VmName sent no heartbeat within $TimeoutMinutes minutes." }
        Start-Sleep -Seconds 2
    }
}

# Remembers how to undo one thing the run made; Invoke-ZenriZaRollback undoes them last first.
function Register-ZenriZaRollback {
    param([Parameter(Mandatory = $true)][string]$Description, [Parameter(Mandatory = $true)][scriptblock]$Action, [object[]]$ArgumentList = @())
    [void]$script:RollbackSteps.Add([pscustomobject]@{ Description = $Description; Action = $Action; ArgumentList = $ArgumentList })
}

# Runs every registered step, last first; a step that fails is reported and the rest still run.
# Returns the descriptions of the failed steps.
function Invoke-ZenriZaRollback {
    param([string[]]$Secret = @())
    $failed = @()
    for ($i = $script:RollbackSteps.Count - 1; $i -ge 0; $i--) {
        $step = $script:RollbackSteps[$i]
        $stepArguments = @($step.ArgumentList)
        try { & $step.Action @stepArguments }
        catch {
            $failed += $step.Description
            Write-ZenriZaError -Message "ROLLBACK_STEP_FAILED: $($step.Description): $($_.Exception.Message)" -Secret $Secret
        }
    }
    $script:RollbackSteps.Clear()
    , $failed
}

# Writes one line to stderr with every secret value replaced.
function Write-ZenriZaError {
    param([Parameter(Mandatory = $true)][string]$Message, [string[]]$Secret = @())
    foreach ($value in $Secret) {
        if (-not [string]::IsNullOrEmpty($value)) { $Message = $Message.Replace($value, '[REDACTED]') }
    }
    [Console]::Error.WriteLine($Message)
    [Console]::Error.Flush()
}

Export-ModuleMember -Function Write-ZenriZaProgress, Write-ZenriZaResult, Assert-ZenriZaSha256, Assert-ZenriZaFolderName, Wait-ZenriZaGuestReady, Register-ZenriZaRollback, Invoke-ZenriZaRollback, Write-ZenriZaError
