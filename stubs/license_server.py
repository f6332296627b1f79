#!/usr/bin/env python3
"""Stand-in for the licence and update server (CYREBEX_API_URL), on this machine.

Every call, /api/v1/verify/activate, verify/status, verify/expire and init among them, is
answered with a refusal: a JSON body whose code is not 200, with a message. It grants nothing.
Usage: license_server.py PORT
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class Handler(BaseHTTPRequestHandler):
    def refuse(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        code = 403 if self.path.startswith("/api/v1/") else 404
        body = json.dumps({"code": code, "message": "本机授权替身：不予授权"}, ensure_ascii=False).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    do_GET = do_POST = refuse


ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
