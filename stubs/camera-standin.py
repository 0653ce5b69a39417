#!/usr/bin/env python3
"""Camera stand-in for Find Devices: not part of the program.

This machine has no camera, so this script stands for several. It listens for the program's
discovery probes on a loopback address and port, and answers each probe for every camera that
speaks that protocol, each camera from its own loopback address (127.0.0.2, 127.0.0.3, ...).
The probe and answer formats are in the README.

Usage: camera-standin.py ADDRESS PORT CAMERA...
  CAMERA is HOSTNAME:PROTOCOLS[:NAME=IP/PREFIX,...], PROTOCOLS being 1 (V1 only) or 12 (V1 and V2),
  e.g. "cam-front:1" or "cam-rear:12:eth0=127.0.0.3/8,usb0=127.0.1.3/24".
"""
import ipaddress
import json
import socket
import sys

PROBE = "cydetra discover v{}"
ANSWER_V1 = "cydetra camera v1 {}"


def parse_camera(spec, source):
    parts = spec.split(":")
    interfaces = []
    if len(parts) > 2 and parts[2]:
        for entry in parts[2].split(","):
            name, address = entry.split("=")
            network = ipaddress.ip_interface(address).network
            interfaces.append({"name": name, "ip": address.split("/")[0],
                               "netmask": str(network.netmask), "broadcast": str(network.broadcast_address)})
    answers = {PROBE.format(1): ANSWER_V1.format(parts[0])}
    if "2" in parts[1]:
        answers[PROBE.format(2)] = json.dumps({"hostname": parts[0], "interfaces": interfaces})
    sender = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    sender.bind((source, 0))
    return sender, answers


def main():
    address, port, specs = sys.argv[1], int(sys.argv[2]), sys.argv[3:]
    cameras = [parse_camera(spec, "127.0.0.%d" % (index + 2)) for index, spec in enumerate(specs)]
    listener = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    listener.bind((address, port))
    print("camera stand-in listening on %s:%d with %d cameras" % (address, port, len(cameras)), flush=True)
    while True:
        probe, program = listener.recvfrom(2048)
        for sender, answers in cameras:
            answer = answers.get(probe.decode("utf-8", "replace"))
            if answer is not None:
                sender.sendto(answer.encode("utf-8"), program)


if __name__ == "__main__":
    main()
