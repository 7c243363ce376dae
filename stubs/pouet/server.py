#!/usr/bin/env python3
"""Stand-in for the pouet.net API (v1) that the launcher asks for a demo's prod info.

Answers GET /v1/group/?id=N, /v1/prod/?id=N and /v1/prod/comments?id=N from data.json beside
this file, as JSON; an unknown id or path gets {"success": false, "error": true}. Listens on
127.0.0.1 at the port given as the first argument (default 8091).

    python3 stubs/pouet/server.py [port]
"""
import json
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "data.json"), encoding="utf-8") as data_file:
    DATA = json.load(data_file)

FAILURE = {"success": False, "error": True}


def answer(path, query):
    ident = query.get("id", [""])[0]
    if path in ("/v1/group", "/v1/group/") and ident in DATA["groups"]:
        return {"success": True, "group": DATA["groups"][ident]}
    if path in ("/v1/prod", "/v1/prod/") and ident in DATA["prods"]:
        return {"success": True, "prod": DATA["prods"][ident]}
    if path == "/v1/prod/comments" and ident in DATA["prods"]:
        prod = DATA["prods"][ident]
        return {"success": True, "prod": {"id": prod["id"], "name": prod["name"], "comments": DATA["comments"].get(ident, [])}}
    return FAILURE


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlparse(self.path)
        body = json.dumps(answer(url.path, parse_qs(url.query))).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, format, *args):
        pass


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8091
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
