#!/usr/bin/env bash
# Builds the CM5 stand-in (cm5.c) with gcc into LIBDIR/libusb-1.0.so.0 and, when PAYLOADDIR is
# given, writes the placeholder payloads into PAYLOADDIR/rpiboot_files.
# Usage: build.sh LIBDIR [PAYLOADDIR]. Used by stubs/start-with-standins.sh and the tests' build.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
mkdir -p "$1"
gcc -shared -fPIC -O2 -Wall -o "$1/libusb-1.0.so.0" "$here/cm5.c" -lpthread -ldl
if [ $# -ge 2 ]; then python3 "$here/make-payloads.py" "$2/rpiboot_files"; fi
