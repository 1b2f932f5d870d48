#!/usr/bin/env bash
# Stand-in for a Linux guest's boot and init, the helper of LinuxGuest.ps1: the guest
# of a started VM is a network namespace of this machine (one veth a VM network adapter, the host
# end on the bridge of the adapter's switch) with its own mount, UTS and PID namespaces, whose /etc,
# /var and /root are the guest's own folders (ROOT/etc, ROOT/var, ROOT/root), /run and /tmp its own,
# and the rest of this machine's files read-only. Bound over /usr/bin/systemctl inside the guest,
# this file also stands in for the guest's systemctl: the one service it knows is ssh, started
# through the guest's own /etc/init.d/ssh.
#   start NS ROOT HOST,GUEST,MAC,BRIDGE...   makes the namespaces, boots the guest and prints
#                                            "SUPERVISOR-PID INIT-PID" (INIT-PID is the guest's PID 1)
#   supervise NS ROOT HOST...                keeps the guest until it is ended (SIGTERM) or ROOT goes,
#                                            then removes its namespace and the bridges left empty
#   init ROOT                                the guest's PID 1: mounts, hostname, sshd
set -u
if [ "$(basename "$0")" = systemctl ]; then
  case "$*" in
    "list-unit-files --no-legend ssh.service"|"list-unit-files --no-legend sshd.service") echo "${*: -1} enabled enabled" ;;
    daemon-reload) ;;
    "start ssh"|"start sshd"|"restart ssh"|"restart sshd"|"stop ssh"|"stop sshd") exec /etc/init.d/ssh "$1" ;;
    *) echo "systemctl $*: this guest has no such unit or command" >&2; exit 1 ;;
  esac
  exit 0
fi
mode=$1; shift
case $mode in
start)
  ns=$1 root=$2; shift 2
  hosts=()
  ip netns add "$ns" && ip -n "$ns" link set lo up || exit 1
  for nic; do
    IFS=, read -r host guest mac bridge <<<"$nic"
    ip link add "$host" type veth peer name "$guest" netns "$ns" && ip -n "$ns" link set "$guest" address "$mac" up &&
      ip link set "$host" master "$bridge" up || exit 1
    hosts+=("$host")
  done
  mkdir -p "$root/host" && rm -f "$root/host/pids"
  setsid "$0" supervise "$ns" "$root" "${hosts[@]}" </dev/null >>"$root/host/console.log" 2>&1 &
  for _ in $(seq 150); do
    [ -s "$root/host/pids" ] && exec cat "$root/host/pids"
    kill -0 $! 2>/dev/null || break
    sleep 0.1
  done
  echo "The guest did not come up: $(tail -n 5 "$root/host/console.log")" >&2
  exit 1 ;;
supervise)
  ns=$1 root=$2; shift 2
  ip netns exec "$ns" unshare --mount --uts --pid --fork --kill-child --mount-proc "$0" init "$root" &
  boot=$!
  trap 'kill -KILL "$boot" 2>/dev/null' TERM
  init=
  while kill -0 "$boot" 2>/dev/null; do
    [ -n "$init" ] || init=$(awk '{print $1}' "/proc/$boot/task/$boot/children" 2>/dev/null)
    [ -n "$init" ] && nsenter -t "$init" -m test -e /run/zenriza-guest-ready 2>/dev/null && break
    sleep 0.1
  done
  kill -0 "$boot" 2>/dev/null && echo "$$ $init" >"$root/host/pids"
  while kill -0 "$boot" 2>/dev/null && [ -d "$root/etc" ]; do sleep 1 & wait $!; done
  kill -KILL "$boot" 2>/dev/null; wait "$boot"
  bridges=()
  for host; do bridges+=("$(basename "$(readlink "/sys/class/net/$host/master")")"); ip link delete "$host"; done
  ip netns delete "$ns"
  for bridge in "${bridges[@]}"; do
    [ -n "$(ls "/sys/class/net/$bridge/brif" 2>/dev/null)" ] || ip link delete "$bridge" 2>/dev/null
  done
  rm -f "$root/host/pids" ;;
init)
  root=$1
  # The guest's own folders and systemctl first (ROOT and this file may lie under /tmp; a bind of
  # a read-only mount is read-only), then the rest of this machine's files read-only.
  mount --bind "$root/etc" /etc && mount --bind "$root/var" /var && mount --bind "$root/root" /root &&
    mount --bind "$0" /usr/bin/systemctl && mount -o remount,bind,ro / &&
    mount -t tmpfs -o mode=755 tmpfs /run && mount -t tmpfs -o mode=1777 tmpfs /tmp && mkdir -p /run/lock /run/sshd || exit 1
  hostname -F /etc/hostname 2>/dev/null
  env -i PATH=/usr/sbin:/usr/bin:/sbin:/bin /etc/init.d/ssh start
  touch /run/zenriza-guest-ready
  trap 'exit 0' TERM
  while :; do sleep 60 & wait $!; done ;;
esac; exit
