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

# A PowerShell Direct credential of the guest's admin account; an empty password stays empty.
function New-GuestCredential([string]$User, [string]$Password) {
    $secure = New-Object System.Security.SecureString
    foreach ($character in $Password.ToCharArray()) { $secure.AppendChar($character) }
    New-Object System.Management.Automation.PSCredential($User, $secure)
}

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
    # A relative module path names a file under the agent's working directory, as the agent checks it.
    Import-Module -Name ([IO.Path]::GetFullPath([string]$runtime.powerShellModulePath)) -Force -DisableNameChecking -ErrorAction Stop
    $moduleLoaded = $true
    Import-Module Hyper-V -ErrorAction Stop
    . (Join-Path $PSScriptRoot 'Expand-ZenriZaDisk.ps1')

    switch ($action) {
        # Windows guests (Linux guests go over SSH): the guest's own account and remote desktop,
        # changed over PowerShell Direct, signed in with the current admin password.
        'change-password' {
            $user = [string]$vm.adminUsername
            Step 'guest_password' 30 "Setting the new password of $user in the guest."
            Invoke-Command -VMId $vm.hyperVVmId -Credential (New-GuestCredential $user $parameters.currentAdminPassword) -ErrorAction Stop -ArgumentList $user, ([string]$parameters.newAdminPassword) -ScriptBlock {
                param($name, $password)
                $ErrorActionPreference = 'Stop'
                Set-LocalUser -Name $name -Password (ConvertTo-SecureString -String $password -AsPlainText -Force)
            }
            Step 'guest_verify' 70 'Signing in to the guest with the new password.'
            Invoke-Command -VMId $vm.hyperVVmId -Credential (New-GuestCredential $user $parameters.newAdminPassword) -ErrorAction Stop -ScriptBlock { $true } | Out-Null
            Complete-Action ([ordered]@{ adminUsername = $user; verified = $true })
        }
        'remote-access-update' {
            $port = [int]$parameters.port
            $sources = @($parameters.allowedSourceCidrs | Where-Object { $_ })
            Step 'guest_remote_access' 30 "Moving the guest's remote desktop to port $port."
            Invoke-Command -VMId $vm.hyperVVmId -Credential (New-GuestCredential $vm.adminUsername $parameters.currentAdminPassword) -ErrorAction Stop -ArgumentList $port, $sources -ScriptBlock {
                param($port, $sources)
                $ErrorActionPreference = 'Stop'
                Set-ItemProperty -Path 'HKLM:\SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp' -Name PortNumber -Value $port
                Set-NetFirewallRule -Name 'ZenriZa-RDP-In' -LocalPort $port -RemoteAddress $(if ($sources.Count -gt 0) { $sources } else { 'Any' })
                Restart-Service -Name TermService -Force
            }
            Complete-Action ([ordered]@{ protocol = 'rdp'; port = $port; allowedSourceCidrs = $sources })
        }
        'disk-inventory' { Invoke-DiskInventory }
        { $_ -in 'disk-add', 'disk-resize' } { Invoke-DiskChange $parameters }
        'disk-reconcile-inventory' { Invoke-DiskReconcileInventory $parameters }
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
