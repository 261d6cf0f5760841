#!/usr/bin/env python3
"""Stand-in for WpfWebApp's update server, for runs and tests on this machine (127.0.0.1 only).

Releases are files RELEASES/<product guid>/<version>.msi, version four numbers (1.1.0.0).
  GET .../<guid>/<version>/check/     200 "update_<newest>" when a newer release exists, else 200 "latest"
  GET .../<guid>/<version>/download/  200 with the newest release's bytes when it is newer, else 404
Unknown guid or any other path: 404.

Usage: python3 stubs/update_server.py [--port 8765] [--releases DIR]
"""
import argparse
import os
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def parse_version(text):
    return tuple(int(part) for part in text.split("."))


class Handler(BaseHTTPRequestHandler):
    releases = "releases"

    def do_GET(self):
        parts = self.path.split("?")[0].strip("/").split("/")
        if len(parts) < 3 or parts[-1] not in ("check", "download"):
            return self.answer(404, b"not found")
        guid, version, action = parts[-3:]
        folder = os.path.join(self.releases, guid)
        if not os.path.isdir(folder):
            return self.answer(404, b"unknown product")
        newest = max((name[:-4] for name in os.listdir(folder) if name.endswith(".msi")),
                     key=parse_version, default=None)
        newer = newest is not None and parse_version(newest) > parse_version(version)
        if action == "check":
            return self.answer(200, ("update_" + newest if newer else "latest").encode())
        if not newer:
            return self.answer(404, b"no newer release")
        with open(os.path.join(folder, newest + ".msi"), "rb") as msi:
            self.answer(200, msi.read(), "application/x-msi")

    def answer(self, status, body, content_type="text/plain"):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


def main():
    parser = argparse.ArgumentParser(description="WpfWebApp update server stand-in")
    parser.add_argument("--port", type=int, default=8765)
    parser.add_argument("--releases", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "releases"))
    args = parser.parse_args()
    Handler.releases = args.releases
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print(f"listening on http://127.0.0.1:{server.server_port}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
