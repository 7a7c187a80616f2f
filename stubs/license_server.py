#!/usr/bin/env python3
"""Stand-in for the licence vendor's verify service, which cannot be had here.

A small local HTTP server on 127.0.0.1 that answers every request with 404 and
{"success": false, "message": ...}: it always refuses and never accepts a key.
Usage: python3 license_server.py [port]   (default 8765, as in src/license-product.json)
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class Refuse(BaseHTTPRequestHandler):
    def answer(self):
        length = int(self.headers.get("Content-Length") or 0)
        if length:
            self.rfile.read(length)
        body = json.dumps({"success": False, "message": "That license does not exist for the provided product."}).encode()
        self.send_response(404)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    do_GET = do_POST = do_PUT = answer


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
    ThreadingHTTPServer(("127.0.0.1", port), Refuse).serve_forever()
