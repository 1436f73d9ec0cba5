#!/usr/bin/env python3
"""Stand-in for the drive: a simulated drive and its peripheral behind a Unix SOCK_SEQPACKET
socket, answering the 66-byte reports (report id, command, 64 bytes) that DriveMessages sends
through the HID stand-in in stubs/hid. It starts from a JSON state file, keeps every change while
it runs, logs each operation it serves, and writes the last flashed image to a file.

usage: drive.py STATE [--socket PATH] [--log FILE] [--image FILE] [--answers N]
"""
import argparse, json, os, select, socket, struct, sys, threading

REPORT = 66
GROUP_TABLE = 0x3F00


class Port:
    """One port's registers: port 0 is the drive, port 1 its peripheral."""

    def __init__(self, state):
        self.registers = {int(k, 0): v for k, v in state.get("registers", {}).items()}
        self.defaults = {int(k): v for k, v in state.get("parameters", {}).items()}
        self.parameters = dict(self.defaults)
        self.texts = {int(k, 0): v for k, v in state.get("texts", {}).items()}
        self.groups = [dict(g) for g in state.get("groups", [])]
        self.dlx = bytearray.fromhex(state.get("dlx", ""))
        self.cip = {}
        self.image = None

    def group_slot(self, address, create=False):
        """The custom group and slot an address of the group tables names (-1: its count)."""
        index, slot = (GROUP_TABLE - (address & 0xFF00)) // 0x100, (address & 0xFF) - 1
        if index < 0 or index >= 30 or (index >= len(self.groups) and not create):
            return None, None
        while len(self.groups) <= index:
            self.groups.append({"name": "", "slots": 0, "parameters": []})
        return self.groups[index], slot

    def read(self, address):
        if address == 0x4005:
            return len(self.parameters)
        if address == 0x4023:
            return len(self.groups)
        if address in self.parameters:
            return self.parameters[address]
        group, slot = self.group_slot(address)
        if group is not None:
            if slot < 0:
                return group["slots"]
            return group["parameters"][slot] if slot < len(group["parameters"]) else 0
        return self.registers.get(address, 0)

    def write(self, address, value):
        if address == 0x4012 and value == 3:
            self.parameters = dict(self.defaults)
            return
        if address in self.parameters:
            self.parameters[address] = value
            return
        group, slot = self.group_slot(address, True)
        if group is not None and slot >= 0:
            group["parameters"].extend([0] * (slot + 1 - len(group["parameters"])))
            group["parameters"][slot] = value
            group["slots"] = max(group["slots"], slot + 1)
        else:
            self.registers[address] = value

    def text(self, address):
        group, slot = self.group_slot(address)
        if group is not None and slot < 0:
            return [group["name"], ""]
        return self.texts.get(address, ["", ""])

    def set_text(self, address, texts):
        group, slot = self.group_slot(address, True)
        if group is not None and slot < 0:
            group["name"] = texts[0]
        else:
            self.texts[address] = texts


def string_n(text):
    return bytes([1, len(text)]) + text.encode("latin-1")


def parse_string_n(data, index):
    width, length = data[index], data[index + 1]
    body = data[index + 2:index + 2 + width * length]
    text = "".join(chr(int.from_bytes(body[i:i + width], "little")) for i in range(0, len(body), width))
    return text, index + 2 + width * length


class Drive:
    def __init__(self, state, log, image_path, answers):
        self.ports = [Port(state["drive"])] + ([Port(state["peripheral"])] if state.get("peripheral") else [])
        self.log, self.image_path, self.answers, self.lock = log, image_path, answers, threading.Lock()

    def note(self, text):
        self.log.write(text + "\n")
        self.log.flush()

    def answer(self, command, data):
        """The reply payload to one request, or None for a port the drive lacks."""
        if command == 0:
            self.note("loopback")
            return bytes((b + 1) & 0xFF for b in data)
        number = data[0]
        if number >= len(self.ports):
            self.note("command %d on missing port %d" % (command, number))
            return bytes([number, 1])
        port = self.ports[number]
        head = data[:2]
        if command == 1:
            start = struct.unpack_from("<H", data, 2)[0]
            numbers = sorted(n for n in port.parameters if n > start and n <= port.read(0x4005))[:14]
            self.note("port %d read parameters after %d: %s" % (number, start, numbers))
            return data[:4] + b"".join(struct.pack("<HH", n, port.parameters[n]) for n in numbers)
        if command == 2:
            addresses = struct.unpack_from("<31H", data, 2)
            values = [port.read(a) if a else 0 for a in addresses]
            self.note("port %d read registers %s" % (number, [hex(a) for a in addresses if a]))
            return head + struct.pack("<31H", *values)
        if command == 3:
            for i in range(2, 62, 4):
                address, value = struct.unpack_from("<HH", data, i)
                if address:
                    self.note("port %d write register %#x = %d" % (number, address, value))
                    port.write(address, value)
            return head
        if command == 17:
            self.note("port %d read DLX size %d" % (number, len(port.dlx)))
            return head + struct.pack("<I", len(port.dlx))
        if command in (18, 19):
            section = struct.unpack_from("<I", data, 2)[0]
            at = section * 58
            if command == 19:
                port.dlx[at:at + 58] = data[6:64]
                self.note("port %d write DLX section %d" % (number, section))
                return data[:6]
            self.note("port %d read DLX section %d" % (number, section))
            return data[:6] + bytes(port.dlx[at:at + 58])
        if command in (20, 21):
            fragment = struct.unpack_from("<H", data, 2)[0]
            if command == 21:
                port.cip[fragment] = data[4:]
                self.note("port %d CIP send fragment %d" % (number, fragment))
                return data[:4]
            self.note("port %d CIP receive fragment %d" % (number, fragment))
            return data[:4] + port.cip.get(fragment, b"")
        if command == 33:
            address = struct.unpack_from("<H", data, 2)[0]
            texts = port.text(address)
            self.note("port %d read text %#x: %s" % (number, address, texts))
            return data[:4] + string_n(texts[0]) + string_n(texts[1])
        if command == 34:
            address = struct.unpack_from("<H", data, 2)[0]
            primary, index = parse_string_n(data, 4)
            secondary, _ = parse_string_n(data, index)
            port.set_text(address, [primary, secondary])
            self.note("port %d write text %#x: %s" % (number, address, [primary, secondary]))
            return data[:4]
        if command == 49:
            port.image, port.last_block = bytearray(), 0
            self.note("port %d flash start" % number)
            return head
        if command == 50:
            offset = struct.unpack_from("<I", data, 2)[0]
            block = data[6:63]
            port.image[offset:offset + len(block)] = block
            port.last_block = offset
            self.note("port %d flash transfer at %d" % (number, offset))
            return data[:6]
        if command == 51:
            # The report carries no length: the zero padding after the last block's data goes.
            end = len(port.image.rstrip(b"\0"))
            image = bytes(port.image[:max(end, port.last_block)])
            with open(self.image_path, "wb") as f:
                f.write(image)
            self.note("port %d flash complete: %d bytes written to %s" % (number, len(image), self.image_path))
            return head
        if command == 255:
            self.note("port %d reset" % number)
            return head
        self.note("unknown command %d" % command)
        return bytes([number, 1])

    def serve(self, connection):
        with connection:
            while True:
                select.select([connection], [], [])
                if self.answers == 0:
                    # Stopped answering: the request is left unread, so the host's read fails.
                    self.note("no answer")
                    return
                try:
                    report = connection.recv(REPORT)
                except OSError:
                    return
                if not report:
                    return
                self.answers -= 1
                request = report[2:].ljust(REPORT - 2, b"\0")
                with self.lock:
                    reply = self.answer(report[1], request)
                connection.send((bytes([0, report[1]]) + reply).ljust(REPORT, b"\0")[:REPORT])


def main():
    parser = argparse.ArgumentParser(description="Simulated drive for the HID stand-in.")
    parser.add_argument("state")
    parser.add_argument("--socket", default=os.environ.get("DRIVE_SOCKET", "/tmp/pf520-drive.sock"))
    parser.add_argument("--log", default=None)
    parser.add_argument("--image", default="flashed.bin")
    parser.add_argument("--answers", type=int, default=-1, help="stop answering after this many reports")
    args = parser.parse_args()
    with open(args.state) as f:
        state = json.load(f)
    log = open(args.log, "a") if args.log else sys.stdout
    drive = Drive(state, log, args.image, args.answers)
    if os.path.exists(args.socket):
        os.unlink(args.socket)
    server = socket.socket(socket.AF_UNIX, socket.SOCK_SEQPACKET)
    server.bind(args.socket)
    server.listen()
    drive.note("listening on %s" % args.socket)
    try:
        while True:
            connection, _ = server.accept()
            threading.Thread(target=drive.serve, args=(connection,), daemon=True).start()
    except KeyboardInterrupt:
        pass
    finally:
        os.unlink(args.socket)


if __name__ == "__main__":
    main()
