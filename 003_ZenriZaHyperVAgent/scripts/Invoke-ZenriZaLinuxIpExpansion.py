# ZenriZa Linux IP expansion, run on a Linux guest over root SSH by IpExpansionExecutor (python3 gets
# it base64-encoded on its command line). stdin: the base64 of {"actual": <MAC of the adapter>,
# "expected": <its primary IPv4>, "desired": [{"ipAddress", "prefixLength"}]}. It adds the desired
# IPv4 addresses to the interface of that MAC beside its static primary (additive: an address that
# is there with the same prefix stays as it is) and keeps them across boots in the netplan file
# /etc/netplan/90-zenriza-additional-ips-<interface>.yaml, read after cloud-init's. A failure undoes
# the addresses this run added and the file. stdout: {"success": true, "persistence": ...} or
# {"success": false, "code": ..., "rollbackSucceeded": ...}. Written for Python 3.6 and later.
import base64
import ipaddress
import json
import os
import subprocess
import sys


def finish(**answer):
    sys.stdout.write(json.dumps(answer))
    sys.exit(0)


def run(*arguments):
    return subprocess.run(arguments, check=True, stdout=subprocess.PIPE, stderr=subprocess.PIPE, universal_newlines=True).stdout


def addresses(interface):
    return [item for entry in json.loads(run("ip", "-j", "-4", "addr", "show", "dev", interface)) for item in entry.get("addr_info", [])]


request = json.loads(base64.b64decode(sys.stdin.read()).decode("utf-8"))
mac = request["actual"].replace(":", "").replace("-", "").lower()
interface = None
for name in sorted(os.listdir("/sys/class/net")):
    with open("/sys/class/net/%s/address" % name) as address_file:
        if address_file.read().strip().replace(":", "") == mac:
            interface = name
current = addresses(interface) if interface else []
primary = [item for item in current if item["local"] == request["expected"]]
if not primary:
    finish(success=False, code="IP_EXPANSION_PRIMARY_MISMATCH", rollbackSucceeded=True)
if primary[0].get("dynamic"):
    finish(success=False, code="IP_EXPANSION_STATIC_IP_REQUIRED", rollbackSucceeded=True)
desired = ["%s/%d" % (ipaddress.IPv4Address(item["ipAddress"]), int(item["prefixLength"])) for item in request["desired"]]
missing = []
for cidr in desired:
    address, prefix = cidr.split("/")
    present = [item for item in current if item["local"] == address]
    if present and present[0]["prefixlen"] != int(prefix):
        finish(success=False, code="IP_EXPANSION_PREFIX_CONFLICT", rollbackSucceeded=True)
    if not present:
        missing.append(cidr)
if not os.path.isdir("/etc/netplan"):
    finish(success=False, code="IP_EXPANSION_GUEST_UNSUPPORTED", rollbackSucceeded=True)
path = "/etc/netplan/90-zenriza-additional-ips-%s.yaml" % interface
previous = None
if os.path.exists(path):
    with open(path) as previous_file:
        previous = previous_file.read()
try:
    persisted = json.loads(previous)["network"]["ethernets"][interface]["addresses"] if previous else []
except (ValueError, KeyError, TypeError):
    finish(success=False, code="IP_EXPANSION_PERSISTENCE_CONFLICT", rollbackSucceeded=True)

added = []
try:
    for cidr in missing:
        run("ip", "addr", "add", cidr, "dev", interface)
        added.append(cidr)
    document = {"network": {"version": 2, "ethernets": {interface: {"addresses": persisted + [cidr for cidr in desired if cidr not in persisted]}}}}
    with open(path + ".tmp", "w") as netplan_file:
        os.fchmod(netplan_file.fileno(), 0o600)
        json.dump(document, netplan_file, indent=2)
    os.replace(path + ".tmp", path)
    with open(path) as netplan_file:
        kept = json.load(netplan_file)["network"]["ethernets"][interface]["addresses"]
    live = ["%s/%d" % (item["local"], item["prefixlen"]) for item in addresses(interface)]
    if any(cidr not in live or cidr not in kept for cidr in desired):
        raise RuntimeError("an address is missing after the change")
except Exception:
    rolled_back = True
    for cidr in added:
        try:
            run("ip", "addr", "del", cidr, "dev", interface)
        except Exception:
            rolled_back = False
    try:
        if previous is None:
            if os.path.exists(path):
                os.remove(path)
        else:
            with open(path, "w") as netplan_file:
                netplan_file.write(previous)
    except Exception:
        rolled_back = False
    finish(success=False, code="IP_EXPANSION_GUEST_FAILED", rollbackSucceeded=rolled_back)
finish(success=True, persistence="netplan:" + path)
