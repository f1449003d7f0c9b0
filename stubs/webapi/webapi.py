#!/usr/bin/env python3
"""Stand-in for the Fennotra web API (the maker's server), Python 3 standard library only.

Usage: webapi.py PORT DATA_DIR   (PORT 0 picks a free one; the first line printed is "listening on PORT")

Answers are computed from the request and DATA_DIR:
  POST /GetAccountInfo                     DATA_DIR/accounts/<AccountCode>.json, sent as a JSON string
  POST /repository/applications            DATA_DIR/repository/applications.json
  POST /repository/<file>  {"app": CODE}   DATA_DIR/repository/<CODE>/<file>
  any other POST                           200, empty body
Every request is appended to DATA_DIR/received.jsonl as {"path", "headers", "body"}.
"""
import json
import os
import sys
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote

DATA_DIR = sys.argv[2] if len(sys.argv) > 2 else "."
LOCK = threading.Lock()


def read_file(*parts):
    path = os.path.join(DATA_DIR, *parts)
    if os.path.isfile(path):
        with open(path, "rb") as f:
            return f.read()
    return None


class Handler(BaseHTTPRequestHandler):
    def log_message(self, fmt, *args):
        pass

    def answer(self, status, body=b"", content_type="application/json"):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        raw = self.rfile.read(int(self.headers.get("Content-Length") or 0)).decode("utf-8", "replace")
        try:
            body = json.loads(raw) if raw else None
        except ValueError:
            body = raw
        path = unquote(self.path.split("?")[0])
        with LOCK, open(os.path.join(DATA_DIR, "received.jsonl"), "a") as f:
            f.write(json.dumps({"path": path, "headers": dict(self.headers), "body": body}) + "\n")

        if path == "/GetAccountInfo":
            code = (body or {}).get("AccountCode") or ""
            profile = read_file("accounts", os.path.basename(code) + ".json")
            if profile is None:
                return self.answer(404, json.dumps({"error": "unknown account " + code}).encode())
            return self.answer(200, json.dumps(json.dumps(json.loads(profile))).encode())
        if path == "/repository/applications":
            content = read_file("repository", "applications.json")
            return self.answer(200 if content is not None else 404, content or b"[]")
        if path.startswith("/repository/"):
            app = os.path.basename((body or {}).get("app") or "")
            content = read_file("repository", app, os.path.basename(path[len("/repository/"):]))
            if content is None:
                return self.answer(404, b"not found", "text/plain")
            return self.answer(200, content, "application/octet-stream")
        return self.answer(200)


def main():
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    print("listening on %d" % server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
