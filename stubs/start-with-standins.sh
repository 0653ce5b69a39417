#!/usr/bin/env bash
# Starts the program here with the stand-ins in stubs/ (this machine has no USB bus and no camera).
# It builds the program into its own output folder, apart from the normal build, and starts it
# under Xvfb. Real use needs none of this: see the README.
set -euo pipefail
stubs="$(cd "$(dirname "$0")" && pwd)"
out="$stubs/.out"
mkdir -p "$out"

dotnet build "$stubs/../src/cydetra.csproj" -o "$out/app" --artifacts-path "$out/artifacts" >"$out/build.log"

# --- USB boot: the CM5 stand-in (libusb-1.0.so.0) and the placeholder payloads ---
"$stubs/cm5-standin/build.sh" "$out/cm5" "$out/app"
export LD_LIBRARY_PATH="$out/cm5${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
echo "CM5 stand-in: after a boot it stays off USB boot; to power-cycle it: touch $out/cm5/power-cycle" >&2

# --- Find Devices: the camera stand-in ---
# One V1-only camera and one that answers V1 and V2, on loopback; the program probes only there.
export DISCOVERY_ADDRESS=127.0.0.1
python3 "$stubs/camera-standin.py" "$DISCOVERY_ADDRESS" 48510 \
  "cam-front:1" "cam-rear:12:eth0=127.0.0.3/8,usb0=127.0.1.3/24" >"$out/camera-standin.log" 2>&1 &
standin=$!
# exec below keeps this shell's process id, so this stops the stand-in when the program exits.
(tail --pid=$$ -f /dev/null; kill "$standin") &

exec xvfb-run -a -s "-screen 0 1280x800x24" dotnet "$out/app/cydetra.dll"
