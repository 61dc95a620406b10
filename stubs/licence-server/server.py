#!/usr/bin/env python3
"""Stand-in for the licence server (products, checkout, status, activation, deactivation, usage).

It refuses every call: each request, whatever its method and path, is answered 403 with
{"error": "..."}. So no licence is ever issued, and the program stays on the free plan.

    python3 server.py --port N [--exit-with-stdin]

N = 0 picks a free port. With --exit-with-stdin it stops when its standard input closes, so it
ends with the process that started it.

It binds 127.0.0.1, prints "listening on PORT" once it accepts connections, then one line
"METHOD PATH" for each request it receives, before answering it.
"""
import argparse
import json
import sys
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

ERROR = "the licence server stand-in refuses every request"


class Refuse(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def refuse(self):
        length = int(self.headers.get("Content-Length") or 0)
        if length:
            self.rfile.read(length)
        print(f"{self.command} {self.path}", flush=True)
        body = json.dumps({"error": ERROR}).encode()
        self.send_response(403)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    do_GET = do_POST = do_PUT = do_PATCH = do_DELETE = refuse

    def log_message(self, *args):
        pass


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=0)
    parser.add_argument("--exit-with-stdin", action="store_true")
    args = parser.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Refuse)
    if args.exit_with_stdin:
        threading.Thread(target=lambda: (sys.stdin.read(), server.shutdown()), daemon=True).start()
    print(f"listening on {server.server_address[1]}", flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    sys.exit(main())
