#!/usr/bin/env python3
"""Stand-in for GitHub's releases API, which cannot be reached here.

Usage: releases.py FOLDER [PORT]   (listens on 127.0.0.1, port 8765 by default)
FOLDER is laid out owner/repo/tag/asset-files. GET /repos/OWNER/REPO/releases/latest answers with
the JSON of the newest tag (highest version numbers) and its assets; the assets' download links
point back at this server.
"""
import json, os, re, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import quote, unquote

ROOT = os.path.abspath(sys.argv[1])


def version_key(tag):
    return [int(n) for n in re.findall(r"\d+", tag)]


class Handler(BaseHTTPRequestHandler):
    def send(self, status, body, content_type="application/json"):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        parts = [unquote(p) for p in self.path.split("?")[0].strip("/").split("/")]
        if ".." in parts:
            return self.send(404, b'{"message": "Not Found"}')
        if len(parts) == 5 and parts[0] == "repos" and parts[3:] == ["releases", "latest"]:
            folder = os.path.join(ROOT, parts[1], parts[2])
            tags = sorted((t for t in os.listdir(folder) if os.path.isdir(os.path.join(folder, t))), key=version_key) if os.path.isdir(folder) else []
            if not tags:
                return self.send(404, b'{"message": "Not Found"}')
            tag = tags[-1]
            base = f"http://{self.headers['Host']}/download/{quote(parts[1])}/{quote(parts[2])}/{quote(tag)}/"
            assets = [{"name": f, "size": os.path.getsize(os.path.join(folder, tag, f)), "browser_download_url": base + quote(f)}
                      for f in sorted(os.listdir(os.path.join(folder, tag)))]
            return self.send(200, json.dumps({"tag_name": tag, "name": tag, "assets": assets}).encode())
        path = os.path.join(ROOT, *parts[1:])
        if parts[0] == "download" and len(parts) == 5 and os.path.isfile(path):
            with open(path, "rb") as f:
                return self.send(200, f.read(), "application/octet-stream")
        self.send(404, b'{"message": "Not Found"}')


ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2]) if len(sys.argv) > 2 else 8765), Handler).serve_forever()
