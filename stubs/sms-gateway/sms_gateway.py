# Stand-in for the HTTP SMS gateway (a GSM modem box) that NotificationSender and NotificationDriver
# talk to: POST/GET on any other path sends an SMS (recorded, not sent), GET /status answers with the
# modem's AT replies, GET /credit with the USSD credit text, GET /messages lists what was received.
# Every request must carry the API key header. Usage: sms_gateway.py PORT HEADER KEY
import json, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PORT, HEADER, KEY = int(sys.argv[1]), sys.argv[2], sys.argv[3]
received = []


class Gateway(BaseHTTPRequestHandler):
    def reply(self, code, obj):
        data = json.dumps(obj).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def handle_any(self):
        length = int(self.headers.get("Content-Length") or 0)
        body = self.rfile.read(length).decode("utf-8", "replace") if length else ""
        if self.path == "/messages":
            return self.reply(200, received)
        if self.headers.get(HEADER) != KEY:
            return self.reply(401, {"error": "bad api key"})
        if self.command == "GET" and self.path == "/status":
            return self.reply(200, {"gateway": "OK", "signal": "+CSQ: 20,99\r\nOK",
                                    "operator": "+COPS: 0,0,\"T-Mobile CZ\",7\r\nOK", "sim": "+CPIN: READY\r\nOK"})
        if self.command == "GET" and self.path == "/credit":
            return self.reply(200, {"credit": "Kredit 123,45 Kc"})
        received.append({"method": self.command, "path": self.path,
                         "contentType": self.headers.get("Content-Type", ""), "body": body})
        self.reply(200, {"status": "queued", "id": len(received)})

    do_GET = do_POST = handle_any

    def log_message(self, *args):
        pass


ThreadingHTTPServer(("127.0.0.1", PORT), Gateway).serve_forever()
