#!/usr/bin/env python3
"""Stand-in for the epay (易支付) gateway at the epay_gateway setting, on this machine.

GET  /                 the gateway's front page (PayService.TestGatewayAsync)
GET  /submit.php       the cashier page for an order the shop sends there: shown as unpaid
GET  /api.php?act=order&pid=&key=&out_trade_no=
                       the order query (PayService.QueryRemoteOrder): code 1, status 0 (unpaid),
                       or status 1 once a test has marked that out_trade_no paid
POST /test/paid?out_trade_no=
                       a test's own call that marks an order paid; nothing else pays an order
Usage: epay_gateway.py PORT
"""
import html
import json
import sys
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

paid = set()
lock = threading.Lock()


class Handler(BaseHTTPRequestHandler):
    def answer(self, body, content_type):
        data = body.encode()
        self.send_response(200)
        self.send_header("Content-Type", content_type + "; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def query(self):
        url = urlsplit(self.path)
        return url.path, {k: v[0] for k, v in parse_qs(url.query).items()}

    def do_GET(self):
        path, q = self.query()
        if path == "/api.php":
            if q.get("act") != "order" or not q.get("out_trade_no"):
                return self.answer(json.dumps({"code": -1, "msg": "参数错误"}, ensure_ascii=False), "application/json")
            with lock:
                status = 1 if q["out_trade_no"] in paid else 0
            return self.answer(json.dumps({"code": 1, "msg": "查询订单号成功！", "out_trade_no": q["out_trade_no"],
                                           "status": status}, ensure_ascii=False), "application/json")
        if path == "/submit.php":
            rows = "".join(f"<p>{html.escape(k)}：{html.escape(q.get(k, ''))}</p>" for k in ("out_trade_no", "name", "money", "type"))
            return self.answer(f"<h1>易支付收银台（本机替身）</h1>{rows}<p>支付状态：未支付</p>", "text/html")
        self.answer("<h1>易支付网关（本机替身）</h1>", "text/html")

    def do_POST(self):
        path, q = self.query()
        if path == "/test/paid" and q.get("out_trade_no"):
            with lock:
                paid.add(q["out_trade_no"])
            return self.answer("ok", "text/plain")
        self.send_error(404)


ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
