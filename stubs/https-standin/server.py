# HTTPS stand-in (Python 3, standard library only) for the two addresses the project's own code calls with
# System.Net.Http: the tenant discovery document on login.windows.net (GET) and the Machine Learning web
# service update (PATCH). It serves the stand-in root given as its first argument: GET answers the file at
# {root}/{host}/{path}, 404 where there is none; PATCH records its body as resources.json below
# {root}/{host}/{path} when that service's folder exists there, 404 otherwise, 401 without a Bearer key.
import json, os, re, ssl, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

root, cert, key, port = sys.argv[1], sys.argv[2], sys.argv[3], int(sys.argv[4])


class Handler(BaseHTTPRequestHandler):
    def target(self):
        host = self.headers.get("Host", "").split(":")[0]
        parts = [p for p in re.sub("/+", "/", self.path.split("?")[0]).split("/") if p]
        return None if ".." in parts or not host else os.path.join(root, host, *parts)

    def reply(self, status, body):
        data = body if isinstance(body, bytes) else json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        path = self.target()
        if path and os.path.isfile(path):
            with open(path, "rb") as f:
                return self.reply(200, f.read())
        self.reply(404, {"error": "not found", "path": self.path})

    def do_PATCH(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        auth = self.headers.get("Authorization", "")
        if not auth.startswith("Bearer ") or not auth[7:].strip():
            return self.reply(401, {"error": "missing API key"})
        path = self.target()
        if not path or not os.path.isdir(path):
            return self.reply(404, {"error": "no such web service", "path": self.path})
        with open(os.path.join(path, "resources.json"), "wb") as f:
            f.write(body)
        self.reply(200, {"status": "updated", "resources": len(json.loads(body or b"{}").get("Resources") or [])})


server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
