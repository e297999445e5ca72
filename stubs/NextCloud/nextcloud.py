#!/usr/bin/env python3
"""Stand-in for a NextCloud server: answers only the OCS share-list call that the portal makes.

Each file in the shares folder is one public link share, whose URL is <url>/s/<file name>. The
folder is read on every call, so adding or removing a file adds or removes a share.

    python3 stubs/NextCloud/nextcloud.py --port 8081 --shares DIR --user portal --password portal
"""
import argparse, base64, json, os
from http.server import HTTPServer, BaseHTTPRequestHandler

SHARES_PATH = "/ocs/v2.php/apps/files_sharing/api/v1/shares"


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path.split("?")[0] != SHARES_PATH:
            return self.answer(404, "Not found", None)
        credentials = base64.b64encode(f"{args.user}:{args.password}".encode()).decode()
        if self.headers.get("Authorization") != "Basic " + credentials or self.headers.get("OCS-APIRequest") != "true":
            return self.answer(401, "Unauthorised", None)
        names = sorted(n for n in os.listdir(args.shares) if os.path.isfile(os.path.join(args.shares, n)))
        shares = [{"id": str(i + 1), "share_type": 3, "path": "/" + n, "token": n,
                   "url": f"{args.url}/s/{n}"} for i, n in enumerate(names)]
        self.answer(200, "OK", shares)

    def answer(self, status, message, data):
        body = json.dumps({"ocs": {"meta": {"status": "ok" if status == 200 else "failure",
                                             "statuscode": status, "message": message}, "data": data}}).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


parser = argparse.ArgumentParser()
parser.add_argument("--port", type=int, default=8081)
parser.add_argument("--shares", required=True, help="folder whose files are the shares")
parser.add_argument("--user", default="portal")
parser.add_argument("--password", default="portal")
parser.add_argument("--url", help="base of the share URLs (default http://127.0.0.1:PORT)")
args = parser.parse_args()
args.url = (args.url or f"http://127.0.0.1:{args.port}").rstrip("/")
HTTPServer(("127.0.0.1", args.port), Handler).serve_forever()
