#!/usr/bin/env python3
"""Stand-in for the aggregator's handshake service, for running the library's handshake here.

Listens on 127.0.0.1 at the port given on the command line and answers POST .../handshake with
JSON found_server, server_key and error, worked out from what it is sent: a body without a
customer_key gets an error and an empty key; a hostname it has not seen for that customer is
registered with a new key (found_server false); one it has seen gets its key back (found_server
true). Registrations live in memory for the life of the process.
"""
import json
import sys
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

servers = {}


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        if not self.path.rstrip("/").endswith("/handshake"):
            self.send_error(404)
            return
        try:
            body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        except ValueError:
            self.send_error(400)
            return
        customer = body.get("customer_key")
        hostname = body.get("hostname")
        if not customer:
            answer = {"found_server": False, "server_key": "", "error": "customer_key is required"}
        elif not hostname:
            answer = {"found_server": False, "server_key": "", "error": "hostname is required"}
        else:
            key = servers.get((customer, hostname))
            answer = {"found_server": key is not None, "server_key": key or uuid.uuid4().hex, "error": None}
            servers[(customer, hostname)] = answer["server_key"]
        data = json.dumps(answer).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, fmt, *args):
        sys.stderr.write("aggregator: " + fmt % args + "\n")


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    print("aggregator stand-in listening on 127.0.0.1:%d" % server.server_port, flush=True)
    server.serve_forever()
