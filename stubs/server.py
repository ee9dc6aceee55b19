#!/usr/bin/env python3
"""Stand-in for the program's two servers, which can't be reached from here, on 127.0.0.1.

- The update feed: GET /update.json answers update.json beside this file, read anew on every
  request, so editing it changes what the next check sees.
- The license server: POST /activate and /deactivate always refuse, with the error the program
  classifies as an invalid e-mail or key. It makes no key and no token.

The program is pointed here with PRIRINIX_UPDATE_URL=http://127.0.0.1:PORT/update.json and
PRIRINIX_LICENSE_URL=http://127.0.0.1:PORT. Usage: server.py [PORT] (8787 unless given).
"""
import http.server
import os
import sys

FEED = os.path.join(os.path.dirname(os.path.abspath(__file__)), "update.json")


class Handler(http.server.BaseHTTPRequestHandler):
    def answer(self, status, body):
        data = body.encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        if self.path != "/update.json":
            return self.answer(404, '{"error": "not found"}')
        with open(FEED, encoding="utf-8") as feed:
            self.answer(200, feed.read())

    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if self.path not in ("/activate", "/deactivate"):
            return self.answer(404, '{"error": "not found"}')
        self.answer(403, '{"error": "Invalid key for this email"}')


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8787
    http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
