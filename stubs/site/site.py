#!/usr/bin/env python3
"""Stand-in for the VetraBLOX website (the real site can't be had here): a small server on
127.0.0.1 that serves what the setup asks of it, computing every answer.

  POST /api/launcher/login      {"name","password"} checked against users.json:
                                200 {"token"} or 401 {"error"}
  GET  /api/launcher/update     the stable release; ?channel=beta: the beta release, for the
                                Bearer token of a beta tester only (403 other accounts, 401 none)
  GET  /downloads/WelmeVo.zip, /downloads/beta/WelmeVo.zip   the zips' bytes (any ?v=)

The zips are built at start from release/ and beta/ beside this file (one top folder each,
the version in version.txt). Usage: python3 site.py PORT
"""
import hashlib, io, json, os, secrets, sys, zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit

HERE = os.path.dirname(os.path.abspath(__file__))
USERS = json.load(open(os.path.join(HERE, "users.json")))
TOKENS = {}  # token -> account name


def build(folder, url):
    """Zips the folder's top folder and describes it as /api/launcher/update answers."""
    root = os.path.join(HERE, folder)
    data = io.BytesIO()
    with zipfile.ZipFile(data, "w", zipfile.ZIP_DEFLATED) as zip:
        for path, _, files in os.walk(root):
            for name in sorted(files):
                full = os.path.join(path, name)
                if os.path.dirname(full) != root:  # version.txt stays out of the zip
                    zip.write(full, os.path.relpath(full, root))
    data = data.getvalue()
    version = open(os.path.join(root, "version.txt")).read().strip()
    return data, {"version": version, "url": url, "sha256": hashlib.sha256(data).hexdigest(), "size": len(data)}


RELEASES = {"stable": build("release", "/downloads/WelmeVo.zip"), "beta": build("beta", "/downloads/beta/WelmeVo.zip")}


class Site(BaseHTTPRequestHandler):
    def answer(self, code, body, kind="application/json"):
        if not isinstance(body, bytes):
            body = json.dumps(body).encode()
        self.send_response(code)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        if urlsplit(self.path).path != "/api/launcher/login":
            return self.answer(404, {"error": "Not found."})
        try:
            sent = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))))
            name, password = sent["name"], sent["password"]
        except (ValueError, KeyError, TypeError):
            return self.answer(400, {"error": "Send a name and a password."})
        account = USERS.get(name)
        if account is None or not secrets.compare_digest(account["password"], str(password)):
            return self.answer(401, {"error": "That name and password don't match an account."})
        token = secrets.token_hex(24)
        TOKENS[token] = name
        self.answer(200, {"token": token})

    def do_GET(self):
        url = urlsplit(self.path)
        if url.path == "/api/launcher/update":
            if url.query != "channel=beta":
                return self.answer(200, RELEASES["stable"][1])
            auth = self.headers.get("Authorization", "")
            name = TOKENS.get(auth[len("Bearer "):]) if auth.startswith("Bearer ") else None
            if name is None:
                return self.answer(401, {"error": "Sign in first."})
            if not USERS[name].get("beta"):
                return self.answer(403, {"error": "This account has no beta access."})
            return self.answer(200, RELEASES["beta"][1])
        for release in RELEASES.values():
            if url.path == release[1]["url"]:
                return self.answer(200, release[0], "application/zip")
        self.answer(404, {"error": "Not found."})


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Site)
    print("site on http://127.0.0.1:%d" % server.server_port, flush=True)
    server.serve_forever()
