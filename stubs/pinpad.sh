# Stand-in for the VX810 pinpad, sourced by run-example.sh and test.sh.
# start_pinpad CARDFILE builds the preload library (ptyfix.c) and the simulator, joins a socat pseudo-terminal
# pair and starts the simulator on its far end with the card file; it exports VX810_PORT, the driver's end,
# and PTYFIX, the library to preload into the mono process that opens it. stop_pinpad ends them.
STUBS=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)

start_pinpad() {
    PINPAD_DIR=$(mktemp -d)
    gcc -shared -fPIC -o "$PINPAD_DIR/ptyfix.so" "$STUBS/ptyfix.c" -ldl
    dotnet build -nologo -v q "$STUBS/Simulator" >/dev/null
    socat pty,raw,echo=0,link="$PINPAD_DIR/vx810" pty,raw,echo=0,link="$PINPAD_DIR/vx810.sim" &
    SOCAT_PID=$!
    while [ ! -e "$PINPAD_DIR/vx810.sim" ] || [ ! -e "$PINPAD_DIR/vx810" ]; do sleep 0.1; done
    mono "$STUBS/Simulator/bin/Debug/net48/VX810Simulator.exe" "$PINPAD_DIR/vx810.sim" "$1" &
    SIM_PID=$!
    export VX810_PORT="$PINPAD_DIR/vx810" PTYFIX="$PINPAD_DIR/ptyfix.so"
}

stop_pinpad() {
    kill "$SIM_PID" "$SOCAT_PID" 2>/dev/null || true
    wait "$SIM_PID" "$SOCAT_PID" 2>/dev/null || true
    rm -rf "$PINPAD_DIR"
}
