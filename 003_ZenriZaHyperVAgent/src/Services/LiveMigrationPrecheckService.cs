/*
 * Runs Hyper-V readiness checks for VM migration by starting Windows PowerShell with embedded
 * scripts and parsing the JSON each script prints. GetCapabilitiesAsync inspects only the local
 * host. PrecheckAsync inspects a named VM and the local host, and in live mode with probing it
 * also queries the destination host over PowerShell remoting. Both call RunPowerShellAsync, which
 * quotes the arguments, wraps the script so stdout is UTF-8, and launches powershell.exe with an
 * encoded command or a temporary .ps1 file. It then deserializes stdout with the shared
 * JsonOptions. The scripts turn most problems into check records, so only a non-zero exit or
 * unusable output surfaces as an exception.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using ZenriZa.HyperV.Agent.Contracts;

namespace ZenriZa.HyperV.Agent.Services;

/// <summary>
/// Holds no instance state; the only field is the static serializer options, so concurrent calls
/// each start and own their own PowerShell process.
/// </summary>
public sealed class LiveMigrationPrecheckService
{
    /// <summary>
    /// Shared by both directions: it serializes the switch mappings sent into the script and
    /// deserializes the script's JSON. Web defaults give camelCase property names, which match the
    /// keys the scripts emit. Dictionary keys are written as given, and the script normalizes them
    /// itself.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Reports what the local host can do before any VM is chosen. No arguments are passed, so the
    /// script has no param block.
    /// </summary>
    public async Task<MigrationCapabilitiesResponse> GetCapabilitiesAsync(CancellationToken cancellationToken)
    {
        // Each check is recorded with a severity of fail or warn, plus a localized suggestion. A
        // failed check is autoFixable only for local_switches, and manualAction is true when it
        // failed and is not autoFixable. canRunPrecheck needs both the Hyper-V module and Move-VM.
        // If Get-VMHost throws, vmMigrationEnabled becomes false and the two setting strings
        // become 'unknown'. An empty switch list fails local_switches without throwing. The object
        // is emitted as compressed JSON at depth 8 so the nested checks and details survive.
        return await RunPowerShellAsync<MigrationCapabilitiesResponse>(
            """
            Import-Module Hyper-V -ErrorAction SilentlyContinue
            $checks=New-Object System.Collections.ArrayList
            function Get-Suggestion([string]$code,[bool]$passed){
              if($passed){ return '检查通过，无需处理。' }
              switch($code){
                'hyperv_module' { return '请在宿主机安装/启用 Hyper-V 管理工具和 PowerShell 模块。' }
                'move_vm_command' { return '请确认 Hyper-V PowerShell 模块可用，Move-VM 命令可执行。' }
                'compare_vm_command' { return '建议安装完整 Hyper-V PowerShell 模块，后续兼容性检查会用到 Compare-VM。' }
                'vmhost_query' { return '请用管理员权限运行 Agent，并确认当前宿主机 Hyper-V 服务正常。' }
                'local_switches' { return '请先创建或修复本机 Hyper-V 虚拟交换机。' }
                default { return '请根据 message 和 details 检查宿主机环境。' }
              }
            }
            function Is-AutoFixable([string]$code){
              return @('local_switches') -contains $code
            }
            function Add-Check([string]$code,[string]$severity,[bool]$passed,[string]$message,$details=$null){
              $autoFixable=if($passed){$false}else{Is-AutoFixable $code}
              [void]$checks.Add([PSCustomObject]@{code=$code;severity=$severity;passed=$passed;message=$message;suggestion=(Get-Suggestion $code $passed);autoFixable=$autoFixable;manualAction=(-not $passed -and -not $autoFixable);details=$details})
            }
            $hyperVModuleAvailable=[bool](Get-Module -ListAvailable -Name Hyper-V | Select-Object -First 1)
            $moveVmCommandAvailable=[bool](Get-Command Move-VM -ErrorAction SilentlyContinue)
            $compareVmCommandAvailable=[bool](Get-Command Compare-VM -ErrorAction SilentlyContinue)
            Add-Check 'hyperv_module' 'fail' $hyperVModuleAvailable 'Hyper-V PowerShell module is available.'
            Add-Check 'move_vm_command' 'fail' $moveVmCommandAvailable 'Move-VM command is available.'
            Add-Check 'compare_vm_command' 'warn' $compareVmCommandAvailable 'Compare-VM command is available for later compatibility checks.'
            $hostInfo=$null
            try {
              $hostInfo=Get-VMHost -ErrorAction Stop
              Add-Check 'vmhost_query' 'fail' $true 'Local Hyper-V host settings are readable.'
            } catch {
              Add-Check 'vmhost_query' 'fail' $false 'Local Hyper-V host settings could not be read.' ([PSCustomObject]@{error=$_.Exception.GetType().Name})
            }
            $switches=@()
            try {
              $switches=@(Get-VMSwitch -ErrorAction Stop | Sort-Object Name | ForEach-Object { $_.Name })
              Add-Check 'local_switches' 'fail' ($switches.Count -gt 0) 'Local virtual switches were enumerated.' ([PSCustomObject]@{count=$switches.Count})
            } catch {
              Add-Check 'local_switches' 'fail' $false 'Local virtual switches could not be enumerated.' ([PSCustomObject]@{error=$_.Exception.GetType().Name})
            }
            [PSCustomObject]@{
              apiVersion='1.1'
              phase1Only=$false
              canRunPrecheck=[bool]($hyperVModuleAvailable -and $moveVmCommandAvailable)
              moveVmCommandAvailable=$moveVmCommandAvailable
              compareVmCommandAvailable=$compareVmCommandAvailable
              hyperVModuleAvailable=$hyperVModuleAvailable
              vmMigrationEnabled=if($hostInfo){[bool]$hostInfo.VirtualMachineMigrationEnabled}else{$false}
              authenticationType=if($hostInfo){[string]$hostInfo.VirtualMachineMigrationAuthenticationType}else{'unknown'}
              performanceOption=if($hostInfo){[string]$hostInfo.VirtualMachineMigrationPerformanceOption}else{'unknown'}
              localSwitches=$switches
              checks=$checks
              supportedModes=@('live','offline')
            } | ConvertTo-Json -Depth 8 -Compress
            """,
            cancellationToken);
    }

    /// <summary>
    /// Validates one VM for a live or offline move. The VM is looked up by vmName; vmRef is only
    /// echoed back in the response. The request's DestinationHost, DestinationStorageRoot and Mode
    /// are trimmed before use.
    /// </summary>
    public async Task<MigrationPrecheckResponse> PrecheckAsync(string vmRef, string vmName, MigrationPrecheckRequest request, CancellationToken cancellationToken)
    {
        // A null mapping set becomes an empty dictionary, which serializes to {}. The script loads
        // every property into a hashtable keyed by the trimmed, lower-cased name. If parsing
        // fails, the script records a failing switch_mapping_json check instead of throwing.
        var mappingsJson = JsonSerializer.Serialize(request.SwitchMappings ?? new Dictionary<string, string>(), JsonOptions);
        // A blank mode falls back to 'live'. Each NIC is looked up first by its switch name and
        // then by its adapter name. For example, a NIC on switch ' Ext ' with mapping
        // {"ext":"Prod"} normalizes to key 'ext' and gets destinationSwitch Prod. Only adapters
        // that have a source switch can count as missing a mapping. Offline mode skips the remote
        // probe entirely. Otherwise the probe runs only when probeDestination is true and
        // Test-WSMan succeeds. canProceed is true when no check with severity fail has
        // passed=false, and blockingReasons lists those codes.
        return await RunPowerShellAsync<MigrationPrecheckResponse>(
            """
            param($vmRef,$vmName,$destinationHost,$destinationStorageRoot,$probeDestination,$switchMappingsJson,$mode)
            Import-Module Hyper-V -ErrorAction SilentlyContinue
            $normalizedMode=if([string]::IsNullOrWhiteSpace($mode)){'live'}else{$mode.Trim().ToLowerInvariant()}
            $checks=New-Object System.Collections.ArrayList
            function Get-Suggestion([string]$code,[bool]$passed){
              if($passed){ return '检查通过，无需处理。' }
              switch($code){
                'switch_mapping_json' { return '请检查交换机映射 JSON/文本格式，格式应为 源交换机或网卡名 -> 目标交换机名。' }
                'hyperv_module' { return '请在源宿主机安装/启用 Hyper-V 管理工具和 PowerShell 模块。' }
                'move_vm_command' { return '请确认源宿主机 Hyper-V PowerShell 模块可用，Move-VM 命令可执行。' }
                'compare_vm_command' { return '建议安装完整 Hyper-V PowerShell 模块，后续兼容性检查会用到 Compare-VM。' }
                'vm_exists' { return '请确认 VM 编号正确，且该 VM 当前位于本宿主机。' }
                'vm_state' { return '热迁移建议 VM 处于 Running 状态；关机迁移应走后续离线迁移流程。' }
                'checkpoints' { return '建议迁移前删除或合并检查点，降低迁移失败风险。' }
                'attached_iso' { return '建议迁移前卸载 ISO/DVD，避免目标宿主机无法访问同一路径。' }
                'hard_disks' { return '请确认 VM 至少挂载一个可读取的 VHD/VHDX。' }
                'network_switch_mappings' { return '请为每张已连接网卡配置目标宿主机上的交换机映射。' }
                'vmhost_migration_enabled' { return '请在源宿主机启用 Hyper-V 实时迁移，并确认认证/性能选项符合规划。' }
                'destination_host' { return '请填写目标宿主机名、FQDN 或 IP。' }
                'destination_not_self' { return '目标宿主机不应与当前源宿主机相同。' }
                'destination_storage_root' { return '建议填写目标宿主机上的绝对路径，例如 D:\\Hyper-V。' }
                'destination_wsman' { return '请确认目标宿主机 WinRM/PowerShell Remoting 可访问，防火墙和信任关系已配置。' }
                'destination_hyperv_module' { return '请在目标宿主机安装/启用 Hyper-V 管理工具和 PowerShell 模块。' }
                'destination_move_vm_command' { return '请确认目标宿主机 Move-VM 命令可执行。' }
                'destination_vmhost_migration_enabled' { return '请在目标宿主机启用 Hyper-V 实时迁移。' }
                'destination_switches' { return '请在目标宿主机创建缺失的虚拟交换机，或修改交换机映射。' }
                'destination_storage_exists' { return '请在目标宿主机创建目标存储目录，或改为已存在的目录。' }
                'destination_storage_space' { return '请释放目标磁盘空间，或选择剩余空间更大的目标目录。' }
                'destination_remote_hyperv_query' { return '请确认当前宿主机能通过 PowerShell Remoting 查询目标宿主机 Hyper-V 信息。' }
                default { return '请根据 message 和 details 检查源/目标宿主机环境。' }
              }
            }
            function Is-AutoFixable([string]$code){
              return @('network_switch_mappings','destination_switches','destination_storage_exists') -contains $code
            }
            function Add-Check([string]$code,[string]$severity,[bool]$passed,[string]$message,$details=$null){
              $autoFixable=if($passed){$false}else{Is-AutoFixable $code}
              [void]$checks.Add([PSCustomObject]@{code=$code;severity=$severity;passed=$passed;message=$message;suggestion=(Get-Suggestion $code $passed);autoFixable=$autoFixable;manualAction=(-not $passed -and -not $autoFixable);details=$details})
            }
            function Normalize-MapKey([string]$value){ if($null -eq $value){ return '' }; return $value.Trim().ToLowerInvariant() }
            $switchMappings=@{}
            if(-not [string]::IsNullOrWhiteSpace($switchMappingsJson)){
              try {
                $raw=ConvertFrom-Json -InputObject $switchMappingsJson -ErrorAction Stop
                foreach($p in $raw.PSObject.Properties){ $switchMappings[(Normalize-MapKey $p.Name)]=[string]$p.Value }
              } catch {
                Add-Check 'switch_mapping_json' 'fail' $false 'SwitchMappings could not be parsed.' ([PSCustomObject]@{error=$_.Exception.GetType().Name})
              }
            }
            $hyperVModuleAvailable=[bool](Get-Module -ListAvailable -Name Hyper-V | Select-Object -First 1)
            $moveVmCommandAvailable=[bool](Get-Command Move-VM -ErrorAction SilentlyContinue)
            $compareVmCommandAvailable=[bool](Get-Command Compare-VM -ErrorAction SilentlyContinue)
            Add-Check 'hyperv_module' 'fail' $hyperVModuleAvailable 'Hyper-V PowerShell module is available.'
            Add-Check 'move_vm_command' 'fail' $moveVmCommandAvailable 'Move-VM command is available.'
            Add-Check 'compare_vm_command' 'warn' $compareVmCommandAvailable 'Compare-VM command is available for later compatibility checks.'
            $vm=$null
            try {
              $vm=Get-VM -Name $vmName -ErrorAction Stop
              Add-Check 'vm_exists' 'fail' $true 'VM exists on this host.'
            } catch {
              Add-Check 'vm_exists' 'fail' $false 'VM was not found on this host.' ([PSCustomObject]@{error=$_.Exception.GetType().Name})
            }
            $vmSummary=$null
            $networkSummary=$null
            $requiredStorageBytes=0L
            $mappedDestinationSwitches=@()
            if($vm){
              $vmSummary=[PSCustomObject]@{
                name=$vm.Name
                id=[string]$vm.Id
                state=[string]$vm.State
                generation=[int]$vm.Generation
                version=[string]$vm.Version
                processorCount=[int]$vm.ProcessorCount
                memoryAssignedBytes=[int64]$vm.MemoryAssigned
              }
              if($normalizedMode -eq 'offline'){
                Add-Check 'vm_state' 'info' $true 'Offline migration will safely shut down a running VM before transfer.' ([PSCustomObject]@{state=[string]$vm.State;willShutdown=([string]$vm.State -ne 'Off')})
              } else {
                Add-Check 'vm_state' 'fail' ($vm.State -eq 'Running') 'Live migration requires a running VM.' ([PSCustomObject]@{state=[string]$vm.State})
              }
              $snapshots=@(Get-VMSnapshot -VMName $vm.Name -ErrorAction SilentlyContinue)
              Add-Check 'checkpoints' 'warn' ($snapshots.Count -eq 0) 'VM has no Hyper-V checkpoints.' ([PSCustomObject]@{count=$snapshots.Count})
              $dvdIso=@(Get-VMDvdDrive -VMName $vm.Name -ErrorAction SilentlyContinue | Where-Object { -not [string]::IsNullOrWhiteSpace($_.Path) })
              Add-Check 'attached_iso' 'warn' ($dvdIso.Count -eq 0) 'VM has no mounted ISO/DVD media.' ([PSCustomObject]@{count=$dvdIso.Count})
              $hardDisks=@(Get-VMHardDiskDrive -VMName $vm.Name -ErrorAction SilentlyContinue | ForEach-Object {
                $vhd=$null
                try { if(-not [string]::IsNullOrWhiteSpace($_.Path)){ $vhd=Get-VHD -Path $_.Path -ErrorAction Stop } } catch {}
                $fileSize=if($vhd){[int64]$vhd.FileSize}else{0L}
                $size=if($vhd){[int64]$vhd.Size}else{0L}
                [PSCustomObject]@{
                  controllerType=[string]$_.ControllerType
                  controllerNumber=[int]$_.ControllerNumber
                  controllerLocation=[int]$_.ControllerLocation
                  path=[string]$_.Path
                  fileSizeBytes=$fileSize
                  virtualSizeBytes=$size
                }
              })
              $requiredStorageBytes=[int64](($hardDisks|Measure-Object -Property fileSizeBytes -Sum).Sum)
              Add-Check 'hard_disks' 'fail' ($hardDisks.Count -gt 0) 'VM disk attachments were enumerated.' ([PSCustomObject]@{count=$hardDisks.Count})
              $adapters=@(Get-VMNetworkAdapter -VMName $vm.Name -ErrorAction SilentlyContinue)
              $adapterItems=@()
              foreach($nic in $adapters){
                $sourceSwitch=[string]$nic.SwitchName
                $mapped=$null
                if($switchMappings.ContainsKey((Normalize-MapKey $sourceSwitch))){ $mapped=$switchMappings[(Normalize-MapKey $sourceSwitch)] }
                elseif($switchMappings.ContainsKey((Normalize-MapKey $nic.Name))){ $mapped=$switchMappings[(Normalize-MapKey $nic.Name)] }
                $adapterItems += [PSCustomObject]@{adapterName=[string]$nic.Name;sourceSwitch=$sourceSwitch;destinationSwitch=$mapped;status=[string]$nic.Status;macAddress=[string]$nic.MacAddress}
              }
              $missingMappings=@($adapterItems | Where-Object { -not [string]::IsNullOrWhiteSpace($_.sourceSwitch) -and [string]::IsNullOrWhiteSpace($_.destinationSwitch) })
              Add-Check 'network_switch_mappings' 'fail' ($missingMappings.Count -eq 0) 'Every connected VM network adapter has a destination switch mapping.' ([PSCustomObject]@{missing=@($missingMappings|ForEach-Object{$_.sourceSwitch}|Select-Object -Unique)})
              $mappedDestinationSwitches=@($adapterItems | Where-Object { -not [string]::IsNullOrWhiteSpace($_.destinationSwitch) } | ForEach-Object { $_.destinationSwitch } | Select-Object -Unique)
              $networkSummary=[PSCustomObject]@{adapters=$adapterItems;switchMappings=$switchMappings}
            }
            $hostInfo=$null
            try {
              $hostInfo=Get-VMHost -ErrorAction Stop
              if($normalizedMode -eq 'offline'){
                Add-Check 'vmhost_migration_enabled' 'info' $true 'Offline migration does not block on the local live-migration enabled flag.' ([PSCustomObject]@{enabled=[bool]$hostInfo.VirtualMachineMigrationEnabled;authenticationType=[string]$hostInfo.VirtualMachineMigrationAuthenticationType;performanceOption=[string]$hostInfo.VirtualMachineMigrationPerformanceOption})
              } else {
                Add-Check 'vmhost_migration_enabled' 'fail' ([bool]$hostInfo.VirtualMachineMigrationEnabled) 'Local host live migration setting was inspected.' ([PSCustomObject]@{enabled=[bool]$hostInfo.VirtualMachineMigrationEnabled;authenticationType=[string]$hostInfo.VirtualMachineMigrationAuthenticationType;performanceOption=[string]$hostInfo.VirtualMachineMigrationPerformanceOption})
              }
            } catch {
              Add-Check 'vmhost_migration_enabled' 'fail' $false 'Local host live migration settings could not be read.' ([PSCustomObject]@{error=$_.Exception.GetType().Name})
            }
            $destinationInfo=[PSCustomObject]@{
              host=$destinationHost
              storageRoot=$destinationStorageRoot
              probeDestination=[bool]::Parse($probeDestination)
              requiredStorageBytes=$requiredStorageBytes
            }
            if([string]::IsNullOrWhiteSpace($destinationHost)){
              Add-Check 'destination_host' 'fail' $false 'DestinationHost is required.'
            } else {
              Add-Check 'destination_host' 'fail' $true 'DestinationHost was provided.' ([PSCustomObject]@{host=$destinationHost})
              Add-Check 'destination_not_self' 'warn' (-not $destinationHost.Equals($env:COMPUTERNAME,[StringComparison]::OrdinalIgnoreCase)) 'DestinationHost is not the current host name.' ([PSCustomObject]@{currentHost=$env:COMPUTERNAME;destinationHost=$destinationHost})
            }
            if(-not [string]::IsNullOrWhiteSpace($destinationStorageRoot)){
              $looksLikeRooted=[System.IO.Path]::IsPathRooted($destinationStorageRoot)
              Add-Check 'destination_storage_root' 'warn' $looksLikeRooted 'DestinationStorageRoot should be an absolute path on the destination host.' ([PSCustomObject]@{path=$destinationStorageRoot})
            }
            if($normalizedMode -eq 'offline'){
              Add-Check 'destination_agent_receive_session' 'info' $true 'Offline migration destination validation is performed by the HMAC-authenticated receive-session API; WinRM, domain membership, CredSSP, and live-migration settings are not required.'
            } elseif([bool]::Parse($probeDestination)){
              $wsmanOk=$false
              try {
                $probe=Test-WSMan -ComputerName $destinationHost -ErrorAction Stop
                $wsmanOk=$true
                $destinationInfo | Add-Member -NotePropertyName wsman -NotePropertyValue ([PSCustomObject]@{reachable=$true;productVersion=[string]$probe.ProductVersion}) -Force
              } catch {
                $destinationInfo | Add-Member -NotePropertyName wsman -NotePropertyValue ([PSCustomObject]@{reachable=$false;error=$_.Exception.GetType().Name}) -Force
              }
              Add-Check 'destination_wsman' 'fail' $wsmanOk 'Destination host WinRM/WSMan probe succeeded.'
              if($wsmanOk) {
                $targetSwitchJson=ConvertTo-Json @($mappedDestinationSwitches) -Compress
                try {
                  $remote=Invoke-Command -ComputerName $destinationHost -ErrorAction Stop -ScriptBlock {
                    param($storageRoot,$targetSwitchJson,$requiredStorageBytes,$vmName)
                    Import-Module Hyper-V -ErrorAction SilentlyContinue
                    $moduleAvailable=[bool](Get-Module -ListAvailable -Name Hyper-V | Select-Object -First 1)
                    $moveCommandAvailable=[bool](Get-Command Move-VM -ErrorAction SilentlyContinue)
                    $compareCommandAvailable=[bool](Get-Command Compare-VM -ErrorAction SilentlyContinue)
                    $hostInfo=$null
                    try { $hostInfo=Get-VMHost -ErrorAction Stop } catch {}
                    $switches=@()
                    try { $switches=@(Get-VMSwitch -ErrorAction Stop | Sort-Object Name | ForEach-Object { $_.Name }) } catch {}
                    $targetSwitches=@()
                    if(-not [string]::IsNullOrWhiteSpace($targetSwitchJson)) {
                      try {
                        # Windows PowerShell 5.1 returns a JSON array as one nested
                        # System.Object[] when ConvertFrom-Json is wrapped directly
                        # in @(...). Enumerate the parsed value explicitly so switch
                        # names remain a flat string array on every supported host.
                        $parsedTargetSwitches=ConvertFrom-Json -InputObject $targetSwitchJson -ErrorAction Stop
                        foreach($entry in $parsedTargetSwitches) {
                          $switchName=[string]$entry
                          if(-not [string]::IsNullOrWhiteSpace($switchName)) {
                            $targetSwitches += $switchName
                          }
                        }
                        $targetSwitches=@($targetSwitches | Select-Object -Unique)
                      } catch {}
                    }
                    $missingSwitches=@($targetSwitches | Where-Object { $switches -notcontains $_ })
                    $storageExists=$null
                    $storageDrive=$null
                    $storageFreeBytes=$null
                    $storageTotalBytes=$null
                    $storagePathSafe=$false
                    $storageCanCreate=$false
                    $storageIsEmpty=$null
                    if(-not [string]::IsNullOrWhiteSpace($storageRoot)) {
                      $storageExists=Test-Path -LiteralPath $storageRoot
                      try {
                        $fullPath=[System.IO.Path]::GetFullPath($storageRoot)
                        $root=[System.IO.Path]::GetPathRoot($fullPath)
                        $leaf=Split-Path -Path $fullPath -Leaf
                        $storagePathSafe=(-not [string]::IsNullOrWhiteSpace($root)) -and (-not $root.StartsWith('\\')) -and $leaf.Equals($vmName,[StringComparison]::OrdinalIgnoreCase)
                        if($storagePathSafe){
                          $ancestor=Split-Path -Path $fullPath -Parent
                          while(-not [string]::IsNullOrWhiteSpace($ancestor) -and $ancestor.Length -ge $root.Length){
                            if(Test-Path -LiteralPath $ancestor){
                              if((Get-Item -LiteralPath $ancestor -Force).Attributes -band [IO.FileAttributes]::ReparsePoint){$storagePathSafe=$false;break}
                            }
                            $parent=Split-Path -Path $ancestor -Parent
                            if([string]::IsNullOrWhiteSpace($parent) -or $parent.Equals($ancestor,[StringComparison]::OrdinalIgnoreCase)){break}
                            $ancestor=$parent
                          }
                        }
                        if($storagePathSafe){
                          $driveName=$root.TrimEnd('\').TrimEnd(':')
                          $drive=Get-PSDrive -Name $driveName -ErrorAction Stop
                          $storageDrive=$drive.Name
                          $storageFreeBytes=[int64]$drive.Free
                          $storageTotalBytes=[int64]($drive.Free+$drive.Used)
                          $storageCanCreate=(-not [bool]$storageExists)
                          if($storageExists){$storageIsEmpty=(@(Get-ChildItem -LiteralPath $fullPath -Force -ErrorAction Stop).Count -eq 0)}
                        }
                      } catch {}
                    }
                    [PSCustomObject]@{
                      computerName=$env:COMPUTERNAME
                      hyperVModuleAvailable=$moduleAvailable
                      moveVmCommandAvailable=$moveCommandAvailable
                      compareVmCommandAvailable=$compareCommandAvailable
                      vmMigrationEnabled=if($hostInfo){[bool]$hostInfo.VirtualMachineMigrationEnabled}else{$false}
                      authenticationType=if($hostInfo){[string]$hostInfo.VirtualMachineMigrationAuthenticationType}else{'unknown'}
                      performanceOption=if($hostInfo){[string]$hostInfo.VirtualMachineMigrationPerformanceOption}else{'unknown'}
                      switches=$switches
                      requiredSwitches=$targetSwitches
                      missingSwitches=$missingSwitches
                      storage=[PSCustomObject]@{
                        path=$storageRoot
                        exists=$storageExists
                        pathSafe=$storagePathSafe
                        canCreate=$storageCanCreate
                        isEmpty=$storageIsEmpty
                        drive=$storageDrive
                        freeBytes=$storageFreeBytes
                        totalBytes=$storageTotalBytes
                        requiredBytes=[int64]$requiredStorageBytes
                        hasEnoughFreeBytes=if($null -ne $storageFreeBytes -and [int64]$requiredStorageBytes -gt 0){$storageFreeBytes -gt ([int64]$requiredStorageBytes + 10GB)}else{$null}
                      }
                    }
                  } -ArgumentList $destinationStorageRoot,$targetSwitchJson,$requiredStorageBytes,$vmName
                  $destinationInfo | Add-Member -NotePropertyName remote -NotePropertyValue $remote -Force
                  Add-Check 'destination_hyperv_module' 'fail' ([bool]$remote.hyperVModuleAvailable) 'Destination Hyper-V PowerShell module is available.' ([PSCustomObject]@{computerName=[string]$remote.computerName})
                  Add-Check 'destination_move_vm_command' 'fail' ([bool]$remote.moveVmCommandAvailable) 'Destination Move-VM command is available.'
                  if($normalizedMode -eq 'offline'){
                    Add-Check 'destination_vmhost_migration_enabled' 'info' $true 'Offline migration does not block on the destination live-migration enabled flag.' ([PSCustomObject]@{enabled=[bool]$remote.vmMigrationEnabled;authenticationType=[string]$remote.authenticationType;performanceOption=[string]$remote.performanceOption})
                  } else {
                    Add-Check 'destination_vmhost_migration_enabled' 'fail' ([bool]$remote.vmMigrationEnabled) 'Destination host live migration setting was inspected.' ([PSCustomObject]@{enabled=[bool]$remote.vmMigrationEnabled;authenticationType=[string]$remote.authenticationType;performanceOption=[string]$remote.performanceOption})
                  }
                  Add-Check 'destination_switches' 'fail' (@($remote.missingSwitches).Count -eq 0) 'Destination host has every required mapped virtual switch.' ([PSCustomObject]@{required=@($remote.requiredSwitches);missing=@($remote.missingSwitches)})
                  if(-not [string]::IsNullOrWhiteSpace($destinationStorageRoot)) {
                    $storageReady=[bool]$remote.storage.pathSafe -and (([bool]$remote.storage.exists -and [bool]$remote.storage.isEmpty) -or [bool]$remote.storage.canCreate)
                    Add-Check 'destination_storage_exists' 'fail' $storageReady 'Destination storage path is safe and is empty or can be created automatically.' ([PSCustomObject]@{path=$destinationStorageRoot;exists=[bool]$remote.storage.exists;isEmpty=$remote.storage.isEmpty;willCreate=[bool]$remote.storage.canCreate;pathSafe=[bool]$remote.storage.pathSafe})
                    if($null -ne $remote.storage.hasEnoughFreeBytes) {
                      Add-Check 'destination_storage_space' 'fail' ([bool]$remote.storage.hasEnoughFreeBytes) 'Destination storage has enough free space for current VHD files plus 10 GB margin.' ([PSCustomObject]@{freeBytes=$remote.storage.freeBytes;requiredBytes=$remote.storage.requiredBytes;marginBytes=10GB})
                    } else {
                      Add-Check 'destination_storage_space' 'warn' $false 'Destination storage free space could not be confirmed.' ([PSCustomObject]@{freeBytes=$remote.storage.freeBytes;requiredBytes=$remote.storage.requiredBytes})
                    }
                  }
                } catch {
                  $destinationInfo | Add-Member -NotePropertyName remoteError -NotePropertyValue ([PSCustomObject]@{error=$_.Exception.GetType().Name}) -Force
                  Add-Check 'destination_remote_hyperv_query' 'fail' $false 'Destination Hyper-V details could not be queried through PowerShell remoting.' ([PSCustomObject]@{error=$_.Exception.GetType().Name})
                }
              }
            } else {
              Add-Check 'destination_probe_skipped' 'info' $true 'Destination probe was skipped by request.'
            }
            $blocking=@($checks | Where-Object { $_.severity -eq 'fail' -and -not $_.passed } | ForEach-Object { $_.code })
            [PSCustomObject]@{
              apiVersion='1.1'
              phase1Only=$false
              mode=$normalizedMode
              vmRef=$vmRef
              vmName=$vmName
              destinationHost=$destinationHost
              probeDestination=[bool]::Parse($probeDestination)
              canProceed=($blocking.Count -eq 0)
              blockingReasons=$blocking
              checks=$checks
              vm=$vmSummary
              network=$networkSummary
              destination=$destinationInfo
            } | ConvertTo-Json -Depth 12 -Compress
            """,
            new object[]
            {
                vmRef,
                vmName,
                request.DestinationHost.Trim(),
                request.DestinationStorageRoot.Trim(),
                request.ProbeDestination.ToString(),
                mappingsJson,
                request.Mode.Trim().ToLowerInvariant(),
            },
            cancellationToken);
    }

    /// <summary>
    /// Convenience overload for scripts with no param block; the empty array produces no trailing
    /// arguments.
    /// </summary>
    private static async Task<T> RunPowerShellAsync<T>(string script, CancellationToken cancellationToken)
        => await RunPowerShellAsync<T>(script, Array.Empty<object>(), cancellationToken);

    /// <summary>
    /// Runs one script in a fresh powershell.exe and maps its trimmed stdout to T. The values are
    /// bound positionally, in array order, to the script's param block. For PrecheckAsync that
    /// order is vmRef, vmName, host, storage root, probe flag, mappings JSON, mode, and it must
    /// match the param declaration.
    /// </summary>
    private static async Task<T> RunPowerShellAsync<T>(string script, object[] values, CancellationToken cancellationToken)
    {
        // Turns each value into a PowerShell single-quoted literal. PowerShell also treats the
        // curly single-quote characters as quote delimiters, so each of them is doubled along with
        // the ASCII apostrophe. For example, O'Brien becomes 'O''Brien'. A null value becomes '',
        // and the bool flag arrives as 'True' or 'False', which the script reads with
        // [bool]::Parse.
        var args = string.Join(' ', values.Select(static value => "'" + (value?.ToString() ?? string.Empty)
            .Replace("'", "''")
            .Replace("\u2018", "\u2018\u2018")
            .Replace("\u2019", "\u2019\u2019")
            .Replace("\u201A", "\u201A\u201A")
            .Replace("\u201B", "\u201B\u201B") + "'"));
        // Sets UTF-8 console encodings without a BOM before running the script as a call-operator
        // script block. The appended args bind to its param block. The UTF-8 output is what makes
        // StandardOutputEncoding below decode the non-ASCII suggestion text correctly.
        var wrapped = "$utf8=New-Object System.Text.UTF8Encoding($false);[Console]::OutputEncoding=$utf8;[Console]::InputEncoding=$utf8;& {\n" + script + "\n} " + args;
        // -EncodedCommand expects Base64 of UTF-16LE text, which is why Encoding.Unicode is used
        // here.
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(wrapped));
        // Stays empty unless the file path below is taken; the finally block uses it to decide
        // whether there is a file to delete.
        var tempScript = string.Empty;
        ProcessStartInfo startInfo;
        // Scripts whose encoded form exceeds 24000 characters are passed as a file instead of on
        // the command line.
        if (encoded.Length > 24000)
        {
            // A GUID in the file name keeps concurrent runs from writing the same temp file.
            tempScript = Path.Combine(Path.GetTempPath(), "zenriza-migration-precheck-" + Guid.NewGuid().ToString("N") + ".ps1");
            // The BOM makes Windows PowerShell read the file as UTF-8 rather than the ANSI code
            // page, which keeps the Chinese suggestion strings intact. The quoted arguments are
            // already inside the wrapped text, so nothing extra goes on the command line.
            File.WriteAllText(tempScript, wrapped, new UTF8Encoding(true));
            // -NoProfile keeps user profile scripts from adding output that would corrupt the JSON
            // on stdout. The temp path is wrapped in double quotes so spaces in it survive.
            startInfo = new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + tempScript + "\"");
        }
        else
        {
            // Small scripts travel entirely on the command line, so no file is created or cleaned
            // up.
            startInfo = new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + encoded);
        }
        // Shell execution must be off for stdout and stderr to be redirected.
        startInfo.UseShellExecute = false;
        startInfo.CreateNoWindow = true;
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;
        // Matches the UTF-8 OutputEncoding that the wrapper sets inside the child process.
        startInfo.StandardOutputEncoding = Encoding.UTF8;
        startInfo.StandardErrorEncoding = Encoding.UTF8;
        // The try/finally ensures the temp script is removed even when the start fails, the exit
        // code is non-zero, the call is cancelled or deserialization throws.
        try
        {
            // Process.Start can return null, which is turned into an exception here rather than a
            // null dereference later.
            using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Unable to start PowerShell.");
            // Cancellation kills the whole process tree, so no precheck script outlives the call.
            using var kill = cancellationToken.Register(() => { try { process.Kill(true); } catch { } });
            // Both streams are read while the process is still running. This way a child that
            // fills one pipe buffer cannot block waiting for the parent, which would otherwise be
            // stuck on the exit wait.
            var outputTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
            var errorTask = process.StandardError.ReadToEndAsync(cancellationToken);
            // On cancellation this throws OperationCanceledException; the registered kill
            // terminates the child, and the finally block still removes any temp file.
            await process.WaitForExitAsync(cancellationToken);
            var output = await outputTask;
            var error = await errorTask;
            // Failures inside the scripts' try/catch blocks are reported as checks in the JSON.
            // This branch only handles PowerShell itself exiting with an error.
            if (process.ExitCode != 0)
            {
                // Stderr is truncated to its first 1000 characters, so a 2500-character error
                // yields a 1000-character message. Empty or whitespace stderr gets a fixed text
                // instead.
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(error) ? "Hyper-V migration precheck failed." : error[..Math.Min(1000, error.Length)]);
            }

            // Surrounding whitespace and newlines from the console are trimmed before parsing.
            // JSON that deserializes to null raises the empty-response error, while malformed JSON
            // surfaces as the serializer's own exception.
            return JsonSerializer.Deserialize<T>(output.Trim(), JsonOptions) ?? throw new InvalidOperationException("Hyper-V migration precheck returned an empty response.");
        }
        finally
        {
            // Only the file path sets this variable, so encoded-command runs skip deletion.
            if (!string.IsNullOrWhiteSpace(tempScript))
            {
                // A failed delete is ignored so that cleanup cannot replace the real result or
                // exception with a file error.
                try { File.Delete(tempScript); } catch { }
            }
        }
    }
}
