# Stand-in for the version and download servers: python3 stubs/server.py PORT SERVER_VERSION CLIENT_VERSION FOLDER
import json, shutil, sys, tempfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

port, server_version, client_version, folder = sys.argv[1:5]


class Handler(BaseHTTPRequestHandler):
    def answer(self, body):
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):  # /common/version
        self.rfile.read(int(self.headers["Content-Length"]))
        self.answer(json.dumps({"server_version": server_version, "client_version": client_version}).encode())

    def do_GET(self):  # /Standalone.zip: FOLDER's files
        with tempfile.TemporaryDirectory() as temp, open(shutil.make_archive(temp + "/game", "zip", folder), "rb") as archive:
            self.answer(archive.read())


ThreadingHTTPServer(("127.0.0.1", int(port)), Handler).serve_forever()
