#!/usr/bin/env python3
"""Update server stand-in. This is NOT the real update server: it serves, on loopback only, one
client package (a zip of a built client folder) and the manifest that the client's ClientUpdater
reads, worked out from that file: its version as given, its size and its SHA-256.

    python3 stubs/UpdateServer/serve.py PACKAGE.zip VERSION [PORT]

then start the client with CALVIVIA_UPDATE_URL=http://127.0.0.1:PORT/manifest.json.
"""
import hashlib, http.server, json, os, sys

package, version = sys.argv[1], sys.argv[2]
port = int(sys.argv[3]) if len(sys.argv) > 3 else 8765


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path == "/manifest.json":
            data = open(package, "rb").read()
            body = json.dumps({"version": version, "url": "package.zip",
                               "sha256": hashlib.sha256(data).hexdigest(), "size": len(data)}).encode()
            kind = "application/json"
        elif self.path == "/package.zip" and os.path.exists(package):
            body, kind = open(package, "rb").read(), "application/zip"
        else:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
