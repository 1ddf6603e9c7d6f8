#!/usr/bin/env python3
"""Stand-in for the portal server https://www.oa-portal.example/smart-oa/, run by stubs/run.

An HTTP proxy on 127.0.0.1:PORT. A CONNECT to oa-portal.example or *.oa-portal.example on port 443
is answered here, over TLS with the certificate in stubs/.run/; every other host is refused. Files
come from stubs/portal/, except the update check, made on each request from VERSION and the bytes
of INSTALLER, and the installer download, which sends those bytes.
Usage: portal.py PORT VERSION INSTALLER"""
import hashlib, http.server, json, os, ssl, sys, urllib.parse

HERE = os.path.dirname(os.path.abspath(__file__))
PORT, VERSION, INSTALLER = int(sys.argv[1]), sys.argv[2], sys.argv[3]
DOWNLOAD = "/smart-oa/download/dorrito-windows-setup.exe"
TLS = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
TLS.load_cert_chain(os.path.join(HERE, ".run", "portal.pem"), os.path.join(HERE, ".run", "portal.key"))


class Portal(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_CONNECT(self):
        host, _, port = self.path.rpartition(":")
        if port != "443" or not (host == "oa-portal.example" or host.endswith(".oa-portal.example")):
            self.send_error(403, "no outside network")
            return
        self.send_response(200, "Connection established")
        self.end_headers()
        self.close_connection = True
        try:
            Portal(TLS.wrap_socket(self.connection, server_side=True), self.client_address, self.server)
        except (ssl.SSLError, OSError):
            pass

    def do_GET(self):
        if not self.path.startswith("/"):
            self.send_error(403, "no outside network")
            return
        path = urllib.parse.urlsplit(self.path).path
        headers = {"Content-Type": "text/html; charset=utf-8"}
        if path == "/smart-oa/desktop-version.php":
            body = json.dumps({"version_name": VERSION, "download_url": "https://www.oa-portal.example" + DOWNLOAD,
                               "sha256": hashlib.sha256(read(INSTALLER)).hexdigest(),
                               "release_notes": "修复即时沟通提醒，提升页面载入速度。"}).encode()
            headers["Content-Type"] = "application/json"
        elif path == DOWNLOAD:
            body = read(INSTALLER)
            headers = {"Content-Type": "application/octet-stream", "Content-Disposition": "attachment; filename=dorrito-windows-setup.exe"}
        else:
            file = os.path.join(HERE, "portal", path.lstrip("/"))
            if not os.path.isfile(file):
                self.send_error(404)
                return
            body = read(file)
        self.send_response(200)
        for name, value in headers.items():
            self.send_header(name, value)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, format, *args):
        pass


def read(name):
    with open(name, "rb") as file:
        return file.read()


http.server.ThreadingHTTPServer(("127.0.0.1", PORT), Portal).serve_forever()
