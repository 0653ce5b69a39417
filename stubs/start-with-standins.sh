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

# --- Find Devices: the camera stand-in ---

exec xvfb-run -a -s "-screen 0 1280x800x24" dotnet "$out/app/cydetra.dll"
