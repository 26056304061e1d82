#!/usr/bin/env python3
"""Stand-in for the CMS, the server that commands the players: a plain HTTP server on 127.0.0.1.

Usage: server.py PORT FOLDER. GET and POST of a path answer with the file at that path under FOLDER
(404 where there is none); each request is recorded as "METHOD PATH BODY" in FOLDER/requests.log.
"""
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PORT, FOLDER = int(sys.argv[1]), os.path.abspath(sys.argv[2])


class Handler(BaseHTTPRequestHandler):
    def answer(self):
        length = int(self.headers.get("Content-Length") or 0)
        body = self.rfile.read(length).decode("utf-8", "replace") if length else ""
        with open(os.path.join(FOLDER, "requests.log"), "a") as log:
            log.write("%s %s %s\n" % (self.command, self.path, body))
        path = os.path.normpath(os.path.join(FOLDER, self.path.split("?")[0].lstrip("/")))
        if not path.startswith(FOLDER + os.sep) or not os.path.isfile(path):
            self.send_error(404)
            return
        with open(path, "rb") as file:
            content = file.read()
        self.send_response(200)
        self.send_header("Content-Length", str(len(content)))
        self.end_headers()
        self.wfile.write(content)

    do_GET = do_POST = answer


ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
