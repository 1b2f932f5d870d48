#!/usr/bin/env bash
# Stand-in for the install package that the installer (002) validates and installs: placeholder
# files for every item the installer checks, the agent's and the manager's executables copied from
# the build where they are built, and a placeholder install script that says what it was given.
# Usage: new-package.sh DIR
set -euo pipefail
out=${1:?usage: new-package.sh DIR}
repo=$(cd "$(dirname "$0")/../.." && pwd)
mkdir -p "$out"
put() { mkdir -p "$(dirname "$out/$1")"; printf '%s\n' "$2" > "$out/$1"; }
script() { put "$1" "# Placeholder for $(basename "$1") in the install package stand-in."; }

for s in Uninstall-PelnoNixNode Complete-Uninstall-PelnoNixNode Diagnose-AgentStartup Repair-PelnoNixNode \
         Repair-AcmeOnly Test-PelnoNixNode Set-PelnoNixConsoleFirewall; do script "Install/$s.ps1"; done
put Install/Install-PelnoNixNode.ps1 '# Placeholder install script of the install package stand-in: says what it was given and exits.
Write-Output ("Install-PelnoNixNode.ps1 stand-in got: " + ($args -join " "))
exit 0'
put Install/CredentialFileSecurity.cs '// Placeholder for CredentialFileSecurity.cs in the install package stand-in.'
put Install/appsettings.template.json '{ "Agent": { "ApiKeyId": "GENERATED_DURING_INSTALL", "ApiSecret": "", "License": { "LicenseKey": "" } } }'
script Acme/Renew-ZenriZaIpCertificate.ps1
put Acme/lego.exe 'placeholder'
for f in e_sqlite3.dll console-viewer.html scripts/Invoke-ZenriZaLinuxIpExpansion.py; do put "Agent/$f" 'placeholder'; done
for s in Invoke-ZenriZaProvisioning HostOperations Invoke-ZenriZaManagement Expand-ZenriZaDisk \
         Resolve-ZenriZaAdapterIdentity Invoke-ZenriZaIpExpansion; do script "Agent/scripts/$s.ps1"; done
script Agent/src/ZenriZa.HyperV.psm1
# The agent's own scripts and module replace their placeholders.
cp "$repo"/003_ZenriZaHyperVAgent/scripts/* "$out/Agent/scripts/"
cp "$repo/003_ZenriZaHyperVAgent/src/ZenriZa.HyperV.psm1" "$out/Agent/src/"
for f in ZenriZa-ConsoleHost-Phase3D.exe ZenriZa-ConsoleGateway-Phase3D.exe ZenriZa-H264-Phase3D-Consumer.exe \
         ZenriZa-WebRTC-Phase3D-Lab.exe viewer.html datachannel.dll freerdp3.dll juice.dll libcrypto-3-x64.dll \
         libssl-3-x64.dll srtp2.dll winpr3.dll msvcp140.dll vcruntime140.dll vcruntime140_1.dll zlib1.dll; do
  put "ConsoleHost/$f" 'placeholder'
done
for f in driver/PelnoNixTrafficGuard.sys driver/PelnoNixTrafficGuard.inf driver/PelnoNixTrafficGuard.cat \
         tools/PelnoNix-TrafficGuard.exe; do put "TrafficGuard/$f" 'placeholder'; done
for s in Install-PelnoNixTrafficGuard Uninstall-PelnoNixTrafficGuard Test-PelnoNixTrafficGuard \
         Invoke-PelnoNixTrafficGuardUpgrade Invoke-PelnoNixTrafficGuardRollback \
         New-PelnoNixTrafficGuardReleaseManifest; do script "TrafficGuard/release-tools/$s.ps1"; done
mkdir -p "$out/Manager" "$out/Docs"
for f in README-请先阅读.md README-EXE安装器.md PelnoNix-CompleteUninstall.cmd PelnoNix-DiagnoseAgentStart.cmd; do
  put "$f" 'placeholder'
done

# The executables come from the build. The installer reads their file versions.
newest() { ls -t $1 2>/dev/null | head -n 1 || true; }
manager=$(newest "$repo/001_ZenriZaHyperVAgentManager/bin/*/net48/ZenriZa-HyperV-Agent-Manager.exe")
[ -z "$manager" ] || cp "$manager" "$out/Manager/ZenriZa-HyperV-Agent-Manager.exe"
# On Windows the agent's apphost carries its file version; the SDK cannot stamp a Windows apphost
# on Linux, so the managed assembly, which carries the same version, stands as the executable.
agent=$(newest "$repo/003_ZenriZaHyperVAgent/bin/*/net10.0/ZenriZa-HyperV-Agent.dll")
[ -z "$agent" ] || cp "$agent" "$out/Agent/ZenriZa-HyperV-Agent.exe"
