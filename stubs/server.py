#!/usr/bin/env python3
"""Stand-in for the agent's server: server.py PORT. Appends each POST as a line {path, machine_guid, body}
to received.jsonl; answers GET /api/ad-config/{guid} with that guid's entry of ad-config.json."""
import json
import os
import sys
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

LOCK = threading.Lock()


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"  # keep-alive, as the agent's client expects

    def do_POST(self):
        body = json.loads(self.rfile.read(int(self.headers["Content-Length"])))
        record = {"path": self.path, "machine_guid": self.headers["X-Machine-Guid"], "body": body}
        with LOCK, open("received.jsonl", "a") as received:
            received.write(json.dumps(record, separators=(",", ":")) + "\n")
        self.answer(200, {})

    def do_GET(self):
        configs = json.load(open("ad-config.json")) if os.path.exists("ad-config.json") else {}
        entry = configs.get(self.path[len("/api/ad-config/"):]) if self.path.startswith("/api/ad-config/") else None
        self.answer(404, {}) if entry is None else self.answer(200, entry)

    def answer(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
