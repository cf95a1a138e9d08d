#!/usr/bin/env bash
# Runs a command in a private network namespace (see ../shared/protocols.md §6): loopback up,
# plus a veth pair on 10.77.0.0/24 as the default route, so broadcasts loop back to local
# sockets and reach nothing else. Needs root (or unshare -r where user namespaces allow it).
set -euo pipefail
[ $# -gt 0 ] || { echo "usage: $0 COMMAND..." >&2; exit 2; }
exec unshare -n sh -c '
  ip link set lo up
  ip link add v0 type veth peer name v1
  ip addr add 10.77.0.1/24 dev v0
  ip link set v0 up; ip link set v1 up
  ip route add default dev v0
  exec "$@"' sh "$@"
