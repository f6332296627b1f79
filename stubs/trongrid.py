#!/usr/bin/env python3
"""Stand-in for the TronGrid API (usdt_api_url, reached when usdt_trongrid_api_key is set), on
this machine.

GET  /v1/accounts/{address}/transactions/trc20
                       success true and the USDT-TRC20 transfers to that address, newest first,
                       in TronGrid's fields; none until a test adds one
POST /test/transfer?to=ADDRESS&value=RAW
                       a test's own call that adds a confirmed transfer of RAW (6 decimals) USDT
Usage: trongrid.py PORT
"""
import json
import re
import secrets
import sys
import threading
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

USDT = {"symbol": "USDT", "address": "TR7NHqjeKQxGTCi8q8ZY4pL8otSzgjLj6t", "decimals": 6, "name": "Tether USD"}
transfers = []
lock = threading.Lock()


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, payload):
        data = json.dumps(payload).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        m = re.fullmatch(r"/v1/accounts/([^/]+)/transactions/trc20", urlsplit(self.path).path)
        if not m:
            return self.answer(404, {"success": False, "error": "not found"})
        with lock:
            data = [t for t in reversed(transfers) if t["to"] == m.group(1)]
        self.answer(200, {"success": True, "data": data, "meta": {"at": int(time.time() * 1000), "page_size": len(data)}})

    def do_POST(self):
        url = urlsplit(self.path)
        q = {k: v[0] for k, v in parse_qs(url.query).items()}
        if url.path != "/test/transfer" or not q.get("to") or not q.get("value", "").isdigit():
            return self.answer(400, {"success": False, "error": "to and value are required"})
        transfer = {"transaction_id": secrets.token_hex(32), "token_info": USDT, "block_timestamp": int(time.time() * 1000),
                    "from": "TStandInSender", "to": q["to"], "type": "Transfer", "value": q["value"]}
        with lock:
            transfers.append(transfer)
        self.answer(200, transfer)


ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
