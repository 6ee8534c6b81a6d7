# Shared by the stand-in services in this folder: a threaded HTTP server whose routes take the
# parsed JSON body and the caller's address and return (status, reply object).
import json, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

def serve(name, host, port, routes):
    class Handler(BaseHTTPRequestHandler):
        def handle_one(self, method):
            route = routes.get((method, self.path.split("?")[0]))
            if route is None:
                return self.reply(404, {"error": "no such endpoint"})
            raw = self.body()
            try:
                body = json.loads(raw) if raw else {}
            except ValueError:
                return self.reply(400, {"error": "the request was not JSON"})
            self.reply(*route(body, self.client_address[0]))

        def body(self):
            if self.headers.get("Transfer-Encoding", "").lower() != "chunked":
                return self.rfile.read(int(self.headers.get("Content-Length") or 0))
            data = b""
            while True:
                size = int(self.rfile.readline().split(b";")[0], 16)
                data += self.rfile.read(size)
                self.rfile.readline()
                if size == 0:
                    return data

        def reply(self, status, obj):
            data = json.dumps(obj).encode()
            self.send_response(status)
            self.send_header("Content-Type", "application/json")
            self.send_header("Content-Length", str(len(data)))
            self.end_headers()
            self.wfile.write(data)

        def do_GET(self):
            self.handle_one("GET")

        def do_POST(self):
            self.handle_one("POST")

        def log_message(self, fmt, *args):
            print(f"[{name}] {self.client_address[0]} {fmt % args}", file=sys.stderr, flush=True)

    print(f"[{name}] listening on {host}:{port}", flush=True)
    ThreadingHTTPServer((host, port), Handler).serve_forever()
