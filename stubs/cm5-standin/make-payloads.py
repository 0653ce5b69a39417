#!/usr/bin/env python3
"""Placeholder rpiboot_files payloads for the CM5 stand-in (cm5.c), written into the folder given:
mass-storage-gadget64/ (bootcode5.bin; bootfiles.bin, a tar of 2712/ gadget files) and recovery5/
(bootcode5.bin; pieeprom.bin, a banked 512 KB EEPROM image holding bootconf.txt; pieeprom.sig).
They only let the stand-in run: real use needs Raspberry Pi's usbboot files."""
import hashlib, io, os, struct, sys, tarfile, time

root = sys.argv[1]
gadget, recovery = os.path.join(root, "mass-storage-gadget64"), os.path.join(root, "recovery5")
for folder in (gadget, recovery):
    os.makedirs(folder, exist_ok=True)


def write(path, data):
    with open(path, "wb") as f:
        f.write(data)


# The stand-in runs the recovery script for a bootcode that contains "recovery", else the gadget's.
write(os.path.join(gadget, "bootcode5.bin"), b"placeholder bootcode5.bin: mass-storage gadget\n")
write(os.path.join(recovery, "bootcode5.bin"), b"placeholder bootcode5.bin: recovery (EEPROM update)\n")

with tarfile.open(os.path.join(gadget, "bootfiles.bin"), "w") as tar:
    for name, text in [("config.txt", b"# placeholder gadget config.txt\n"),
                       ("boot.img", b"placeholder gadget boot.img\n" * 64),
                       ("cmdline.txt", b"placeholder gadget cmdline\n")]:
        entry = tarfile.TarInfo("2712/" + name)
        entry.size, entry.mtime = len(text), int(time.time())
        tar.addfile(entry, io.BytesIO(text))

# Banked image: a 64 KB read-only section, then the bootconf.txt file section, padding to the
# next 4 KB, and erased flash (0xff) to the end.
image = bytearray(b"\xff" * 512 * 1024)
code = b"placeholder bootloader\0BUILD_TIMESTAMP=1767225600\0"
image[0:8 + len(code)] = struct.pack(">II", 0x55aaf00f, 64 * 1024 - 8) + code
conf = b"[all]\nBOOT_UART=0\nBOOT_ORDER=0xf41\n"
at = 64 * 1024
image[at:at + 24 + len(conf)] = struct.pack(">II12sI", 0x55aaf11f, len(conf) + 16, b"bootconf.txt", 0) + conf
pad = (at + 24 + len(conf) + 7) & ~7
image[pad:pad + 8] = struct.pack(">II", 0x55aafeef, at + 4096 - pad - 8)
write(os.path.join(recovery, "pieeprom.bin"), bytes(image))
write(os.path.join(recovery, "pieeprom.sig"),
      ("%s\nts: %d\n" % (hashlib.sha256(image).hexdigest(), int(time.time()))).encode())
