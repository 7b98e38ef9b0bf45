#!/usr/bin/env python3
"""STAND-IN for the maker's licence server. It always refuses.

The real licence server cannot be had here. This script answers the three routes that
HttpsLicenseService (009_LorreVexUIViewModels/src/Licensing) posts to -- activate, validate,
deactivate -- and refuses every request: HTTP 403 with
{"success": false, "status": "refused", "message": ...}. It issues no licence key, so nothing
it says can license the program.

Start:  python3 stubs/licence-server/server.py PORT
It listens on 127.0.0.1:PORT only. Point AppSettings.LicenseEndpoint at http://127.0.0.1:PORT/.
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

ROUTES = {"activate", "validate", "deactivate"}


class Refuser(BaseHTTPRequestHandler):
    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        if length:
            self.rfile.read(length)
        route = self.path.rstrip("/").rsplit("/", 1)[-1]
        if route in ROUTES:
            self.answer(403, {"success": False, "status": "refused",
                              "message": "Refused: this is a stand-in for the licence server; it issues no licence."})
        else:
            self.answer(404, {"success": False, "message": "No such route."})

    def answer(self, code, body):
        data = json.dumps(body).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, format, *args):
        pass


if __name__ == "__main__":
    if len(sys.argv) != 2:
        sys.exit("usage: server.py PORT")
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Refuser).serve_forever()
