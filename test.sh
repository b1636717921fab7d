#!/usr/bin/env bash
# Builds the driver and its tests, starts the stand-in pinpad, runs all the tests under Mono and stops the stand-in.
set -eu
cd "$(dirname "$0")"
dotnet build -nologo -v q tests
source stubs/pinpad.sh
export VX810_CARD=$(mktemp) VX810_CARDS="$PWD/stubs/cards"
echo "type=none" > "$VX810_CARD"
start_pinpad "$VX810_CARD"
trap 'stop_pinpad; rm -f "$VX810_CARD"' EXIT
LD_PRELOAD="$PTYFIX" mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/bin/Debug/net48/PinPad.VX810.Tests.dll
