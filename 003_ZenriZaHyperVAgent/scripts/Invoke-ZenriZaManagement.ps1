# ZenriZa management worker (Agent:ManagementScriptPath), run by PowerShellManagementExecutor.
# stdin: one ManagementTaskEnvelope {action, vm, nics, runtimeNics, parametersJson, runtime} as
# camelCase JSON; parametersJson is a JSON string of the action's own parameters. It does the one
# action on the envelope's VM with the Hyper-V cmdlets. stdout: {"type":"progress",...} lines and one
# {"type":"result","result":{state, operation, hyperVVmId, details, sshHostKey}} line. On failure it
# writes the error, with the stage it stopped at and no secret, to stderr and exits 1.
# Written for Windows PowerShell 5.1.

$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'
$utf8 = New-Object System.Text.UTF8Encoding($false)
[Console]::InputEncoding = $utf8
[Console]::OutputEncoding = $utf8

$secrets = @()
$moduleLoaded = $false
$action = ''
$stage = 'reading_request'
$progress = 0

function Step([string]$Name, [int]$Percent, [string]$Message) {
    $script:stage = $Name
    $script:progress = $Percent
    Write-ZenriZaProgress -Stage $Name -Progress $Percent -Message $Message
}

# The result line of an action on this VM: its power state as Hyper-V reports it now.
function Complete-Action($Details) {
    $current = Get-VM -Name $vmName -ErrorAction Stop | Select-Object -First 1
    Write-ZenriZaResult ([ordered]@{ state = [string]$current.State; operation = $action; hyperVVmId = [string]$current.Id; details = $Details })
}

# The transient seed media of a Linux access repair, in the VM's folder and named by the repair.
function Get-AccessRepairSeed { Join-Path (Join-Path $runtime.instanceRoot $vmName) "access-repair-$([guid]$parameters.repairId).iso" }

try {
    $envelope = [Console]::In.ReadToEnd() | ConvertFrom-Json
    $runtime = $envelope.runtime
    if (-not $envelope.action -or -not $envelope.vm -or -not $runtime) { throw 'MANAGEMENT_ENVELOPE_INVALID: stdin must hold a ManagementTaskEnvelope with action, vm and runtime.' }
    $action = [string]$envelope.action
    $parameters = if ($envelope.parametersJson) { $envelope.parametersJson | ConvertFrom-Json } else { [pscustomobject]@{} }
    foreach ($name in @('adminPassword', 'currentAdminPassword', 'newAdminPassword', 'password')) {
        if ($parameters.PSObject.Properties[$name] -and $parameters.$name) { $secrets += [string]$parameters.$name }
    }
    $vm = $envelope.vm
    $vmName = [string]$vm.name
    Import-Module -Name $runtime.powerShellModulePath -Force -DisableNameChecking -ErrorAction Stop
    $moduleLoaded = $true
    Import-Module Hyper-V -ErrorAction Stop

    switch ($action) {
        'linux-access-repair-prepare' {
            # A NoCloud seed of a new instance (the repair id) that sets root's password, sshd's
            # password and root login on the VM's port, the repair marker, and the VM's network and
            # host key as they are; the guest takes it at the restart.
            Step 'access_repair_seed' 30 'Making the transient seed media of the repair.'
            $seed = Get-AccessRepairSeed
            New-ZenriZaNoCloudSeed -Path $seed -ToolPath ([string]$runtime.noCloudIsoToolPath) -InstanceId ([string]$parameters.repairId) -Hostname $vmName -Nics @($envelope.nics | Sort-Object nicIndex) -UserData ([ordered]@{
                chpasswd = [ordered]@{ expire = $false; users = @([ordered]@{ name = [string]$parameters.defaultLoginUser; password = [string]$parameters.newAdminPassword; type = 'text' }) }
                ssh_deletekeys = $false
                ssh_genkeytypes = @()
                write_files = @(
                    [ordered]@{ path = '/etc/ssh/sshd_config.d/00-zenriza-access.conf'; permissions = '0644'; content = "Port $([int]$parameters.defaultLoginPort)`nPasswordAuthentication yes`nPermitRootLogin yes`n" },
                    [ordered]@{ path = '/var/lib/zenriza/access-repair.id'; permissions = '0600'; content = "$([guid]$parameters.repairId)`n" })
            })
            Step 'access_repair_restart' 45 "Restarting $vmName with the seed media."
            Stop-VM -Name $vmName -Force -ErrorAction Stop
            $drive = @(Get-VMDvdDrive -VMName $vmName -ErrorAction Stop) | Select-Object -First 1
            if ($drive) { Set-VMDvdDrive -VMName $vmName -ControllerNumber $drive.ControllerNumber -ControllerLocation $drive.ControllerLocation -Path $seed -ErrorAction Stop }
            else { Add-VMDvdDrive -VMName $vmName -Path $seed -ErrorAction Stop }
            Start-VM -Name $vmName -ErrorAction Stop
            Complete-Action ([ordered]@{ repairId = [string]$parameters.repairId; seedMedia = $seed })
        }
        'linux-access-repair-cleanup' {
            Step 'access_repair_cleanup' 50 'Removing the transient seed media of the repair.'
            $seed = Get-AccessRepairSeed
            foreach ($drive in @(Get-VMDvdDrive -VMName $vmName -ErrorAction Stop | Where-Object { $_.Path -eq $seed })) {
                Set-VMDvdDrive -VMName $vmName -ControllerNumber $drive.ControllerNumber -ControllerLocation $drive.ControllerLocation -Path $null -ErrorAction Stop
            }
            if (Test-Path -LiteralPath $seed) { Remove-Item -LiteralPath $seed -Force -ErrorAction Stop }
            Complete-Action ([ordered]@{ repairId = [string]$parameters.repairId; seedMediaRemoved = $true })
        }
        default { throw "MANAGEMENT_ACTION_UNSUPPORTED: this worker has no action '$action'." }
    }
}
catch {
    $message = "Management action '$action' failed at stage '$stage': $($_.Exception.Message)"
    if (-not $moduleLoaded) {
        foreach ($value in $secrets) { if ($value) { $message = $message.Replace($value, '[REDACTED]') } }
        [Console]::Error.WriteLine($message)
        exit 1
    }
    Write-ZenriZaError -Message $message -Secret $secrets
    exit 1
}
