#!/usr/bin/env bash
# Stand-in for a Systemcore's eMMC drive and serial console (this machine has no USB bus); not part of the program.
# Run as root. In a private mount namespace it gives the machine a fake sysfs entry, /sys/block/sdz,
# an 8 GB block device behind a USB device 0a5c:0104 (the Systemcore gadget), and binds a sparse
# file, stubs/.out/systemcore-emmc.img, over /dev/sdz. The same USB device brings the gadget's
# serial console: /sys/class/tty/ttyACM0, and /dev/ttyACM0 as a pseudo-terminal with a shell
# behind it (socat), standing for the module's console. Then it runs stubs/start-with-standins.sh
# inside that namespace, with the modem-line stand-in (stubs/serial-modem-lines) preloaded, since a
# pseudo-terminal has no DTR/RTS. Nothing outside the namespace changes; the backing file stays.
set -euo pipefail
stubs="$(cd "$(dirname "$0")" && pwd)"
name=sdz
sectors=15625000 # 8 GB in 512-byte sectors

if [ "$(id -u)" != 0 ]; then
  echo "The Systemcore drive stand-in needs root (mount namespace, bind mounts)." >&2
  exit 1
fi
if [ -z "${SYSTEMCORE_DRIVE_STANDIN:-}" ]; then
  SYSTEMCORE_DRIVE_STANDIN=1 exec unshare -m --propagation private bash "$0" "$@"
fi

fake="$stubs/.out/systemcore-drive"
mkdir -p "$fake"
mount -t tmpfs systemcore-drive "$fake"

# The sysfs tree: USB device -> interface -> SCSI host -> disk -> block/sdz.
usb="$fake/devices/platform/standin-usb/usb9/9-1"
disk="$usb/9-1:1.0/host9/target9:0:0/9:0:0:0"
mkdir -p "$disk/block/$name" "$fake/block" "$fake/dev" "$fake/olddev"
echo 0a5c >"$usb/idVendor"
echo 0104 >"$usb/idProduct"
echo Systemcore >"$usb/product"
echo "Linux   " >"$disk/vendor"
echo "eMMC Gadget     " >"$disk/model"
echo "$sectors" >"$disk/block/$name/size"
ln -s "$disk" "$disk/block/$name/device"

# /sys/block keeps the machine's own devices and gains sdz.
for link in /sys/block/*; do
  ln -s "$(readlink -f "$link")" "$fake/block/$(basename "$link")"
done
ln -s "$disk/block/$name" "$fake/block/$name"
mount --bind "$fake/block" /sys/block

# /dev becomes a tmpfs holding the old entries (bind-mounted back) and /dev/sdz.
mount --rbind /dev "$fake/olddev"
mount -t tmpfs -o mode=755 systemcore-dev /dev
for entry in "$fake"/olddev/* "$fake"/olddev/.[!.]*; do
  [ -e "$entry" ] || [ -L "$entry" ] || continue
  target="/dev/$(basename "$entry")"
  if [ -L "$entry" ]; then
    cp -P "$entry" "$target"
  elif [ -d "$entry" ]; then
    mkdir "$target" && mount --rbind "$entry" "$target"
  elif [ "$target" = /dev/ptmx ]; then
    ln -s pts/ptmx "$target" # a bind-mounted ptmx can't find its pts folder, so no pty would open
  else
    touch "$target" && mount --bind "$entry" "$target"
  fi
done

backing="$stubs/.out/systemcore-emmc.img"
rm -f "$backing"
truncate -s $((sectors * 512)) "$backing"
touch "/dev/$name"
mount --bind "$backing" "/dev/$name"
echo "Systemcore drive stand-in: /dev/$name is $backing" >&2

# The serial console: ttyACM0 under the same USB device; /sys/class/tty keeps the machine's own.
tty="$usb/9-1:1.2/tty/ttyACM0"
mkdir -p "$tty" "$fake/tty"
for link in /sys/class/tty/*; do
  ln -s "$(readlink -f "$link")" "$fake/tty/$(basename "$link")"
done
ln -s "$tty" "$fake/tty/ttyACM0"
mount --bind "$fake/tty" /sys/class/tty
socat PTY,link=/dev/ttyACM0,rawer EXEC:"bash -i",pty,setsid,ctty,stderr,sane 2>"$stubs/.out/console.log" &
console=$!
# exec below keeps this shell's process id, so this stops the console when the program exits.
(tail --pid=$$ -f /dev/null; kill "$console") &
gcc -shared -fPIC -o "$stubs/.out/modemlines.so" "$stubs/serial-modem-lines/modemlines.c" -ldl
export LD_PRELOAD="$stubs/.out/modemlines.so"
echo "Systemcore serial console stand-in: /dev/ttyACM0, a shell behind a pseudo-terminal" >&2

exec bash "$stubs/start-with-standins.sh" "$@"
