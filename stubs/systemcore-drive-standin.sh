#!/usr/bin/env bash
# Stand-in for a Systemcore's eMMC drive (this machine has no USB bus); not part of the program.
# Run as root. In a private mount namespace it gives the machine a fake sysfs entry, /sys/block/sdz,
# an 8 GB block device behind a USB device 0a5c:0104 (the Systemcore gadget), and binds a sparse
# file, stubs/.out/systemcore-emmc.img, over /dev/sdz. Then it runs stubs/start-with-standins.sh
# inside that namespace. Nothing outside the namespace changes; the backing file stays after exit.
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

exec bash "$stubs/start-with-standins.sh" "$@"
