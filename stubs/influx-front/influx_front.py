"""Stand-in for what Debian's InfluxDB 1.6 lacks: GET /health and the v2 write API
(POST /api/v2/write?org=&bucket= with "Authorization: Token <token>"). It sits in front of a real
influxd 1.6: v2 writes go on to its /write?db=<bucket>, every other request is passed through.
Usage: influx_front.py <listen port> <influxd port> <token>"""
import sys, urllib.request, urllib.error, urllib.parse
from http.server import ThreadingHTTPServer, BaseHTTPRequestHandler

PORT, BACK, TOKEN = int(sys.argv[1]), int(sys.argv[2]), sys.argv[3]


class Front(BaseHTTPRequestHandler):
    def reply(self, code, body=b"", ctype="application/json"):
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def forward(self, path, body):
        req = urllib.request.Request(f"http://127.0.0.1:{BACK}{path}", data=body, method=self.command)
        try:
            with urllib.request.urlopen(req) as r:
                self.reply(r.status, r.read(), r.headers.get("Content-Type", "application/json"))
        except urllib.error.HTTPError as e:
            self.reply(e.code, e.read())

    def do_GET(self):
        if urllib.parse.urlsplit(self.path).path == "/health":
            return self.reply(200, b'{"name":"influxdb","status":"pass","version":"1.6 (front)"}')
        self.forward(self.path, None)

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        url = urllib.parse.urlsplit(self.path)
        if url.path != "/api/v2/write":
            return self.forward(self.path, body)
        if self.headers.get("Authorization") != "Token " + TOKEN:
            return self.reply(401, b'{"code":"unauthorized","message":"unauthorized access"}')
        q = urllib.parse.parse_qs(url.query)
        self.forward("/write?" + urllib.parse.urlencode({"db": q.get("bucket", [""])[0], "precision": q.get("precision", ["ns"])[0]}), body)

    def log_message(self, *a):
        pass


ThreadingHTTPServer(("127.0.0.1", PORT), Front).serve_forever()
