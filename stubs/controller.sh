#!/usr/bin/env bash
# Starts the controller stand-in (Controller.cs, a stand-in for the device) around a command:
# builds it and the serial shim (serialshim.c), links a pseudo-terminal pair with socat (the
# program's end at $XCD_PORT, default /tmp/xcd-port), starts the stand-in on the other end, runs
# the command with LD_PRELOAD and XCD_PORT set, then stops socat and the stand-in.
# Usage: stubs/controller.sh COMMAND...
set -e
here=$(cd "$(dirname "$0")" && pwd)
export XCD_PORT=${XCD_PORT:-/tmp/xcd-port}
device=/tmp/xcd-controller-$$

dotnet build -nologo -v q "$here/Controller.csproj" -o "$here/bin" >&2
gcc -shared -fPIC -O2 -o "$here/bin/serialshim.so" "$here/serialshim.c" -ldl

socat pty,link="$XCD_PORT",raw,echo=0 pty,link="$device",raw,echo=0 &
socat_pid=$!
for i in $(seq 50); do [ -e "$XCD_PORT" ] && [ -e "$device" ] && break; sleep 0.1; done
mono "$here/bin/Controller.exe" "$device" &
controller_pid=$!
trap 'kill $controller_pid $socat_pid 2>/dev/null || true' EXIT
echo "Controller stand-in: port $XCD_PORT"

set +e
LD_PRELOAD="$here/bin/serialshim.so" "$@"
