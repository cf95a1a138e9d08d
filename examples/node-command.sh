#!/usr/bin/env bash
# Runs the example program (examples/NodeCommand) against the device stand-in, in a private
# network namespace: the stand-in plays master (127.0.0.2, a TX with two RX slaves), slave1
# (127.0.0.3) and slave2 (127.0.0.4, known only through the master). Builds what is missing.
# Several commands, separated by a lone +, run one after the other against the same devices.
#   usage: examples/node-command.sh NODE[,NODE...] COMMAND [ARGUMENT...] [+ NODE COMMAND ...]
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)   # local paths stay relative to the caller's folder
if [ "${1:-}" != "--inside" ]; then
    dotnet build "$root/Finder.sln" -nologo -v q >/dev/null
    exec "$root/scripts/private-network.sh" "$root/examples/node-command.sh" --inside "$@"
fi
shift
mono "$root/stubs/Devices/bin/Debug/net48/DeviceStandIn.exe" --interval 1 \
    TX,VX-T1,00:11:22:33:44:55,127.0.0.2,master \
    RX,VX-R1,00:11:22:33:44:66,127.0.0.3,slave1,master \
    RX,VX-R1,00:11:22:33:44:77,127.0.0.4,slave2,master,silent >/dev/null &
devices=$!
trap 'kill $devices 2>/dev/null || true' EXIT
status=0
run() { mono "$root/examples/NodeCommand/bin/Debug/net48/NodeCommand.exe" "$@" || status=$?; }
command=()
for arg in "$@"; do
    if [ "$arg" = "+" ]; then run "${command[@]}"; command=(); else command+=("$arg"); fi
done
run "${command[@]}"
exit $status
