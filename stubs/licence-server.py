#!/usr/bin/env python3
"""Stand-in for the licence server (not the real service); it never grants a licence.

Registration is answered {"status": "pending"} (an account is never approved); login,
heartbeat, the component manifest and component files are always refused with 403 and an
{"error": ...} text. Listens on 127.0.0.1 at the port given as its only argument:

    python3 stubs/licence-server.py 8765
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

REFUSAL = "此账号未获授权。 This account is not licensed."
REFUSED = ("/api/login", "/api/heartbeat", "/api/manifest", "/api/files/")


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body):
        data = json.dumps(body, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def refuse(self):
        if self.path.startswith(REFUSED):
            self.answer(403, {"error": REFUSAL})
        else:
            self.answer(404, {"error": "not found"})

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if self.path != "/api/register":
            return self.refuse()
        try:
            account = json.loads(body)
            valid = isinstance(account, dict) and account.get("username") and account.get("password")
        except ValueError:
            valid = False
        if valid:
            self.answer(200, {"status": "pending"})
        else:
            self.answer(400, {"error": "username and password are required"})

    def do_GET(self):
        self.refuse()

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
