#!/usr/bin/env bash
# Builds what is missing and starts Finder with the stand-ins in a private network namespace:
# the device stand-in plays a master TX (127.0.0.2) with two RX slaves, slave1 (127.0.0.3)
# announcing itself and slave2 (127.0.0.4) known only through the master. Finder's launcher finds
# the finder agent stand-in beside Finder.exe and starts it; with --no-agent the agent is left
# out and Finder listens on UDP itself. Finder shows on $DISPLAY, or under Xvfb when there is none.
#   usage: scripts/start-finder.sh [--no-agent]
set -euo pipefail
cd "$(dirname "$0")/.."
bin=002_Finder/bin/Debug/net48

if [ "${1:-}" != "--inside" ]; then
    dotnet build Finder.sln -nologo -v q
    if [ "${1:-}" = "--no-agent" ]; then rm -f "$bin/SxUdpSvc.exe"; fi
    if [ -z "${DISPLAY:-}" ]; then
        exec xvfb-run -a -s "-screen 0 1024x768x24" scripts/private-network.sh "$0" --inside
    fi
    exec scripts/private-network.sh "$0" --inside
fi

mono stubs/Devices/bin/Debug/net48/DeviceStandIn.exe \
    TX,VX-T1,00:11:22:33:44:55,127.0.0.2,master \
    RX,VX-R1,00:11:22:33:44:66,127.0.0.3,slave1,master \
    RX,VX-R1,00:11:22:33:44:77,127.0.0.4,slave2,master,silent &
devices=$!
trap 'kill $devices 2>/dev/null || true' EXIT
cd "$bin"
mono Finder.exe
