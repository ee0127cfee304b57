#!/usr/bin/python3
"""Stand-in for a network printer: an SNMPv1 agent on IP udp/161 answering GET of
sysDescr (1.3.6.1.2.1.1.1.0) and hrDeviceDescr (1.3.6.1.2.1.25.3.2.1.3.1) with the model,
community 'public', and a raw print port on IP tcp/9100 that takes and discards jobs.
Usage: snmp_agent.py IP MODEL [--sysdescr TEXT]"""
import argparse
import socket
import socketserver
import threading

COMMUNITY = b"public"


def tlv(tag, body):
    n = len(body)
    if n < 128:
        return bytes([tag, n]) + body
    size = n.to_bytes((n.bit_length() + 7) // 8, "big")
    return bytes([tag, 0x80 | len(size)]) + size + body


def enc_int(v):
    return tlv(0x02, v.to_bytes(max(1, (v.bit_length() + 8) // 8), "big", signed=True))


def enc_oid(text):
    p = [int(x) for x in text.split(".")]
    out = bytearray([p[0] * 40 + p[1]])
    for n in p[2:]:
        chunk = [n & 0x7F]
        n >>= 7
        while n:
            chunk.insert(0, (n & 0x7F) | 0x80)
            n >>= 7
        out += bytes(chunk)
    return bytes(out)


def items(data):
    """Splits BER content into (tag, value) pairs."""
    pos, out = 0, []
    while pos < len(data):
        tag, n = data[pos], data[pos + 1]
        pos += 2
        if n & 0x80:
            k = n & 0x7F
            n = int.from_bytes(data[pos:pos + k], "big")
            pos += k
        if pos + n > len(data):
            raise ValueError("truncated")
        out.append((tag, data[pos:pos + n]))
        pos += n
    return out


def answer(packet, values):
    (tag, msg), = items(packet)
    version, community, (pdu_tag, pdu) = items(msg)
    if tag != 0x30 or version[1] != b"\x00" or community[1] != COMMUNITY or pdu_tag != 0xA0:
        return None
    reqid, _, _, (_, vbl) = items(pdu)
    status, index, binds = 0, 0, b""
    for i, (_, vb) in enumerate(items(vbl), 1):
        (_, oid), value = items(vb)[:2]
        if oid in values:
            binds += tlv(0x30, tlv(0x06, oid) + tlv(0x04, values[oid]))
        else:
            status, index = status or 2, index or i  # noSuchName
            binds += tlv(0x30, tlv(0x06, oid) + tlv(value[0], value[1]))
    pdu = tlv(0x02, reqid[1]) + enc_int(status) + enc_int(index) + tlv(0x30, binds)
    return tlv(0x30, enc_int(0) + tlv(0x04, COMMUNITY) + tlv(0xA2, pdu))


class RawPort(socketserver.BaseRequestHandler):
    def handle(self):
        while self.request.recv(65536):
            pass


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument("ip")
    ap.add_argument("model")
    ap.add_argument("--sysdescr")
    a = ap.parse_args()
    values = {enc_oid("1.3.6.1.2.1.1.1.0"): (a.sysdescr or a.model).encode(),
              enc_oid("1.3.6.1.2.1.25.3.2.1.3.1"): a.model.encode()}
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    socketserver.ThreadingTCPServer.daemon_threads = True
    raw = socketserver.ThreadingTCPServer((a.ip, 9100), RawPort)
    threading.Thread(target=raw.serve_forever, daemon=True).start()
    udp = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    udp.bind((a.ip, 161))
    print("snmp agent %s: %s" % (a.ip, a.model), flush=True)
    while True:
        packet, peer = udp.recvfrom(65535)
        try:
            reply = answer(packet, values)
        except (ValueError, IndexError):
            continue
        if reply:
            udp.sendto(reply, peer)


if __name__ == "__main__":
    main()
