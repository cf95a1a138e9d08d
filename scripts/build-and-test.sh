#!/usr/bin/env bash
# Builds everything and runs all the tests, under Xvfb and inside a private network namespace
# (forms need a display; the tests bind ports and send broadcasts).
set -euo pipefail
cd "$(dirname "$0")/.."
export MONO_IOMAP=all   # the tests point the agent launcher at an absolute folder
dotnet build Finder.sln -nologo
exec xvfb-run -a -s "-screen 0 1024x768x24" scripts/private-network.sh dotnet test Finder.sln --no-build -nologo -m:1 "$@"
