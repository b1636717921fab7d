#!/usr/bin/env bash
# Runs the example against the stand-in pinpad: ./run-example.sh CARDFILE AMOUNT
set -eu
cd "$(dirname "$0")"
dotnet build -nologo -v q example >/dev/null
source stubs/pinpad.sh
start_pinpad "$1"
trap stop_pinpad EXIT
LD_PRELOAD="$PTYFIX" mono example/bin/Debug/net48/Example.exe "$VX810_PORT" "$2"
