#!/usr/bin/env bash
# Stand-in network for tests and tries: two network namespaces joined by a veth pair, a PC side
# (adapter vxlpc0, 198.51.100.1/24) and a device side with three stand-in devices
# (StandInDevice.cs): two VXL1-16P at 198.51.100.11 (V1.0.0) and .12 (V0.9.0), and one of another
# model at .13. Runs the given command on the PC side, returns its exit code, then stops the
# stand-ins and removes the namespaces. Needs root (ip netns) and Mono's mcs.
# Uploads land in $VXL_UPLOAD_DIR/<device IP>/ (default: a new folder under /tmp, removed
# afterwards unless VXL_UPLOAD_DIR is set); the command sees VXL_UPLOAD_DIR.
# Usage: bash stubs/network.sh <command> [arguments...]
set -eu
here=$(cd "$(dirname "$0")" && pwd)
pc=vxl-pc-$$
dev=vxl-dev-$$
work=$(mktemp -d)
export VXL_UPLOAD_DIR=${VXL_UPLOAD_DIR:-$work/uploads}
pids=()

cleanup()
{
    for pid in "${pids[@]}"; do
        kill "$pid" 2>/dev/null || true
    done
    ip netns del "$pc" 2>/dev/null || true
    ip netns del "$dev" 2>/dev/null || true
    rm -rf "$work"
}
trap cleanup EXIT

mcs -nologo -out:"$work/StandInDevice.exe" "$here/StandInDevice.cs"

ip netns add "$pc"
ip netns add "$dev"
ip link add vxlpc0 netns "$pc" type veth peer name vxldev0 netns "$dev"
ip -n "$pc" link set lo up
ip -n "$dev" link set lo up
ip -n "$pc" addr add 198.51.100.1/24 broadcast + dev vxlpc0
for host in 11 12 13; do
    ip -n "$dev" addr add "198.51.100.$host/24" broadcast + dev vxldev0
done
ip -n "$pc" link set vxlpc0 up
ip -n "$dev" link set vxldev0 up

start()
{
    ip netns exec "$dev" mono "$work/StandInDevice.exe" "$@" "$VXL_UPLOAD_DIR/$1" &
    pids+=($!)
}
start 198.51.100.11 02:00:00:00:00:11 VXL-0011 Stage-Left V1.0.0 VXL1-16P
start 198.51.100.12 02:00:00:00:00:12 VXL-0012 Stage-Right V0.9.0 VXL1-16P
start 198.51.100.13 02:00:00:00:00:13 OTH-0013 Other-Room V2.0.0 OTHER-1

# Ready when each stand-in listens on its control and FTP ports.
for _ in $(seq 100); do
    [ "$(ip netns exec "$dev" ss -Hltn | wc -l)" -ge 6 ] && break
    sleep 0.1
done

set +e
ip netns exec "$pc" "$@"
rc=$?
exit $rc
