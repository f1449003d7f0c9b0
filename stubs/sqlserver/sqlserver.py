#!/usr/bin/env python3
"""Stand-in for Microsoft SQL Server, Python 3 standard library only.

Usage: sqlserver.py PORT ADMIN_LOGIN ADMIN_PASSWORD [DATABASE ...]
  (PORT 0 picks a free one; the first line printed is "listening on PORT"; SQLSERVER_VERSION sets ProductVersion)

It speaks TDS 7.4 on 127.0.0.1 as Mono's System.Data.SqlClient does (PRELOGIN without encryption or MARS, LOGIN7, SQL
batches, RPC calls of sp_executesql and of procedures) and runs what it receives through tsql.py against its own state,
kept in memory.
"""
import os
import socketserver
import struct
import sys

sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
import tsql  # noqa: E402

COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])
DONE_MORE, DONE_ERROR, DONE_COUNT, DONE_ATTN = 0x01, 0x02, 0x10, 0x20
CURCMD = {"select": 0xC1, "insert": 0xC3, "delete": 0xC4, "update": 0xC5}
SERVER = None


def us_varchar(text):
    data = text.encode("utf-16-le")
    return struct.pack("<H", len(text)) + data


def b_varchar(text):
    return bytes([len(text)]) + text.encode("utf-16-le")


def token(kind, payload):
    return bytes([kind]) + struct.pack("<H", len(payload)) + payload


def env_change(kind, new, old=""):
    return token(0xE3, bytes([kind]) + b_varchar(new) + b_varchar(old))


def done(kind, status, curcmd=0, count=0):
    return bytes([kind]) + struct.pack("<HHQ", status, curcmd, count)


def error_token(e):
    payload = struct.pack("<iBB", e.number, 1, e.severity) + us_varchar(e.message) + b_varchar(SERVER.host) + \
        b_varchar("") + struct.pack("<i", 1)
    return token(0xAA, payload)


def column_type(values):
    sample = next((v for v in values if v is not None), None)
    if isinstance(sample, bool):
        return "bit"
    if isinstance(sample, int):
        return "bigint" if any(v is not None and not -2 ** 31 <= v < 2 ** 31 for v in values) else "int"
    if isinstance(sample, float):
        return "float"
    return "nvarchar"


def result_set(columns, rows):
    types = [column_type([r[i] for r in rows]) for i in range(len(columns))]
    out = bytearray([0x81]) + struct.pack("<H", len(columns))
    for (name, _), typ in zip(columns, types):
        out += struct.pack("<IH", 0, 0x0001)
        if typ == "bit":
            out += bytes([0x68, 1])
        elif typ in ("int", "bigint"):
            out += bytes([0x26, 4 if typ == "int" else 8])
        elif typ == "float":
            out += bytes([0x6D, 8])
        else:
            out += bytes([0xE7]) + struct.pack("<H", 0xFFFF) + COLLATION
        out += b_varchar(name or "")
    for row in rows:
        out += bytes([0xD1])
        for value, typ in zip(row, types):
            if value is None:
                out += b"\x00" if typ != "nvarchar" else struct.pack("<Q", 0xFFFFFFFFFFFFFFFF)
            elif typ == "bit":
                out += bytes([1, 1 if value else 0])
            elif typ == "int":
                out += bytes([4]) + struct.pack("<i", int(value))
            elif typ == "bigint":
                out += bytes([8]) + struct.pack("<q", int(value))
            elif typ == "float":
                out += bytes([8]) + struct.pack("<d", float(value))
            else:
                data = tsql.convert(value, "nvarchar").encode("utf-16-le")
                out += struct.pack("<Q", len(data))
                if data:
                    out += struct.pack("<I", len(data)) + data
                out += struct.pack("<I", 0)
    return bytes(out)


def response(results, in_proc):
    """Turns a batch's results into TDS tokens; in_proc for an RPC call (DONEINPROC, RETURNSTATUS, DONEPROC)."""
    out = bytearray()
    failed = False
    done_kind = 0xFF if in_proc else 0xFD
    for event in results.events:
        if event[0] == "rows":
            out += result_set(event[1], event[2])
            if results.nocount:
                out += done(done_kind, DONE_MORE, CURCMD["select"])
        elif event[0] == "count":
            out += done(done_kind, DONE_MORE | DONE_COUNT, CURCMD[event[1]], event[2])
        elif event[0] == "database":
            out += env_change(1, event[1])
        elif event[0] == "error":
            out += error_token(event[1])
            failed = True
    if in_proc:
        out += bytes([0x79]) + struct.pack("<i", 0)
        out += done(0xFE, DONE_ERROR if failed else 0)
    else:
        out += done(0xFD, DONE_ERROR if failed else 0)
    return bytes(out)


class Reader:
    def __init__(self, data):
        self.data, self.pos = data, 0

    def take(self, n):
        chunk = self.data[self.pos:self.pos + n]
        self.pos += n
        return chunk

    def unpack(self, fmt):
        return struct.unpack(fmt, self.take(struct.calcsize(fmt)))[0]

    def plp(self):
        total = self.unpack("<Q")
        if total == 0xFFFFFFFFFFFFFFFF:
            return None
        data = bytearray()
        while True:
            size = self.unpack("<I")
            if size == 0:
                return bytes(data)
            data += self.take(size)

    def value(self):
        """One RPC parameter's TYPE_INFO and value: the project sends strings, as nvarchar (or varchar)."""
        kind = self.unpack("<B")
        if kind not in (0xE7, 0xEF, 0xA7, 0xAF):
            raise tsql.SqlError(8009, "The incoming TDS RPC protocol stream is incorrect: type 0x%02X." % kind)
        maxlen = self.unpack("<H")
        self.take(5)
        if maxlen == 0xFFFF:
            raw = self.plp()
        else:
            size = self.unpack("<H")
            raw = None if size == 0xFFFF else self.take(size)
        if raw is None:
            return None
        return raw.decode("utf-16-le" if kind in (0xE7, 0xEF) else "cp1252")


def parse_login(data):
    def field(offset):
        start, length = struct.unpack_from("<HH", data, offset)
        return data[start:start + length * 2]

    user = field(40).decode("utf-16-le")
    password = bytes(((b ^ 0xA5) >> 4) | (((b ^ 0xA5) & 0x0F) << 4) for b in field(44)).decode("utf-16-le")
    database = field(68).decode("utf-16-le")
    packet_size = struct.unpack_from("<I", data, 8)[0]
    return user, password, database, packet_size


class Handler(socketserver.BaseRequestHandler):
    def read_message(self):
        data, kind, status = bytearray(), None, 0
        while True:
            header = self.read_exact(8)
            if header is None:
                return None, None, None
            kind, status, length = header[0], header[1] | status, struct.unpack(">H", header[2:4])[0]
            body = self.read_exact(length - 8)
            if body is None:
                return None, None, None
            data += body
            if header[1] & 0x01:
                return kind, status, bytes(data)

    def read_exact(self, n):
        chunks = bytearray()
        while len(chunks) < n:
            chunk = self.request.recv(n - len(chunks))
            if not chunk:
                return None
            chunks += chunk
        return bytes(chunks)

    def send(self, payload, size=4096):
        chunk = size - 8
        parts = [payload[i:i + chunk] for i in range(0, len(payload), chunk)] or [b""]
        for i, part in enumerate(parts):
            last = i == len(parts) - 1
            header = struct.pack(">BBHHBB", 0x04, 0x01 if last else 0x00, len(part) + 8, 0, (i + 1) % 256, 0)
            self.request.sendall(header + part)

    def handle(self):
        session = None
        packet_size = 4096
        while True:
            kind, status, data = self.read_message()
            if kind is None:
                return
            if kind == 0x12:
                self.send(self.prelogin())
            elif kind == 0x10:
                user, password, database, requested = parse_login(data)
                try:
                    session = SERVER.authenticate(user, password, database)
                except tsql.SqlError as e:
                    self.send(error_token(e) + done(0xFD, DONE_ERROR))
                    return
                packet_size = max(512, min(requested or 4096, 32767))
                self.send(self.login_ack(session, packet_size))
            elif session is None:
                return
            elif kind == 0x06:
                self.send(done(0xFD, DONE_ATTN), packet_size)
            else:
                if status & 0x18:
                    session.reset()
                self.send(self.execute(session, kind, data), packet_size)

    def prelogin(self):
        options = [(0x00, bytes([15, 0, 0x07, 0xD0, 0, 0])), (0x01, bytes([0x02])), (0x02, b"\x00"),
                   (0x03, b""), (0x04, b"\x00")]
        offset = len(options) * 5 + 1
        head, body = bytearray(), bytearray()
        for opt, value in options:
            head += struct.pack(">BHH", opt, offset + len(body), len(value))
            body += value
        return bytes(head) + b"\xff" + bytes(body)

    def login_ack(self, session, packet_size):
        major, minor, build = (int(p) for p in (SERVER.version.split(".") + ["0", "0"])[:3])
        ack = bytes([1]) + bytes([0x74, 0x00, 0x00, 0x04]) + b_varchar("Microsoft SQL Server") + \
            bytes([major, minor]) + struct.pack(">H", build)
        return env_change(1, session.database.name, "master") + \
            token(0xE3, bytes([7, len(COLLATION)]) + COLLATION + b"\x00") + \
            env_change(2, "us_english") + token(0xAD, ack) + env_change(4, str(packet_size), "4096") + done(0xFD, 0)

    def execute(self, session, kind, data):
        reader = Reader(data)
        reader.take(reader.unpack("<I") - 4)
        if kind == 0x01:
            text = reader.take(len(data)).decode("utf-16-le")
            return response(session.run_batch(text), False)
        if kind == 0x03:
            try:
                name_length = reader.unpack("<H")
                if name_length == 0xFFFF:
                    name = {10: "sp_executesql"}.get(reader.unpack("<H"), "unknown procedure")
                else:
                    name = reader.take(name_length * 2).decode("utf-16-le")
                reader.take(2)
                params = []
                while reader.pos < len(data):
                    param_name = reader.take(reader.unpack("<B") * 2).decode("utf-16-le")
                    reader.take(1)
                    params.append((param_name, reader.value()))
            except tsql.SqlError as e:
                results = tsql.Results()
                results.events.append(("error", e))
                return response(results, True)
            if name.lower() != "sp_executesql":
                call = "EXEC %s %s" % (name, ", ".join("%s = %s" % (p, p) for p, _ in params))
                return response(session.run_batch(call, dict(params)), True)
            if not params:
                results = tsql.Results()
                results.events.append(("error", tsql.SqlError(2812, "Could not find stored procedure '%s'." % name)))
                return response(results, True)
            return response(session.run_batch(params[0][1] or "", dict(params[2:])), True)
        results = tsql.Results()
        return response(results, False)


class ThreadingServer(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True


def main():
    global SERVER
    if len(sys.argv) < 4:
        sys.exit(__doc__)
    SERVER = tsql.Server(sys.argv[2], sys.argv[3], sys.argv[4:], os.environ.get("SQLSERVER_VERSION", "15.0.2000.5"))
    server = ThreadingServer(("127.0.0.1", int(sys.argv[1])), Handler)
    print("listening on %d" % server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
