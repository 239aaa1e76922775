#!/usr/bin/env python3
"""Stand-in for the sync server that LORVOTRA calls through curl (the protocol in shared/JOBS.md).

Answers from the files under --root at each request, with Basic auth (401 otherwise):
  getstatus.php  JSON status with its check code c (MD5 of the properties before it and the salt)
  filelist.php   one <tr> per file under --root: relative path, size, local write time
  result.php     prints what the client reported
  anything else  that file's bytes, honouring Range (206) for curl's resume; 404 when missing
Usage: python3 stubs/server/server.py --root DIR --port N --user U --password P [--delay S]
       [--salt TEXT] [--status TEXT]   (to try the client's wrong-check-code and bad-status paths)
"""
import argparse
import base64
import hashlib
import json
import os
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlsplit
from xml.sax.saxutils import escape

# The literal that frmGwan.Calc appends before it hashes.
SALT = "CHECK_CODE_SALT_PLACEHOLDER"


def status_json(state, delay, salt):
    status = {"status": state, "message": "サーバーに接続しました。", "delay": delay}
    text = "".join(name + str(value) for name, value in status.items()) + salt
    status["c"] = hashlib.md5(text.encode("utf-8")).hexdigest()
    return json.dumps(status, ensure_ascii=False)


def file_list(root):
    rows = []
    for folder, _, files in os.walk(root):
        for name in sorted(files):
            path = os.path.join(folder, name)
            stat = os.stat(path)
            rows.append("<tr><td>%s</td><td>%d</td><td>%s</td></tr>" % (
                escape(os.path.relpath(path, root).replace(os.sep, "/")), stat.st_size,
                time.strftime("%Y-%m-%d %H:%M:%S", time.localtime(stat.st_mtime))))
    return "<html><head><title>filelist</title></head><body><table>%s</table></body></html>" % "".join(rows)


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        account = base64.b64encode(("%s:%s" % (ARGS.user, ARGS.password)).encode()).decode()
        if self.headers.get("Authorization") != "Basic " + account:
            return self.reply(401, b"Unauthorized", {"WWW-Authenticate": 'Basic realm="sync"'})
        url = urlsplit(self.path)
        name = unquote(url.path).lstrip("/")
        if name == "getstatus.php":
            return self.reply(200, status_json(ARGS.status, ARGS.delay, ARGS.salt).encode("utf-8"), {"Content-Type": "application/json"})
        if name == "filelist.php":
            return self.reply(200, file_list(ARGS.root).encode("utf-8"), {"Content-Type": "text/html; charset=utf-8"})
        if name == "result.php":
            report = " ".join("%s=%s" % (k, v[0]) for k, v in parse_qs(url.query).items())
            print("result.php: " + report, flush=True)
            return self.reply(200, ("received " + report).encode("utf-8"))
        path = os.path.join(ARGS.root, name)
        if not os.path.isfile(path):
            return self.reply(404, b"Not Found")
        with open(path, "rb") as f:
            data = f.read()
        size = len(data)
        ranges = self.headers.get("Range", "")
        if not ranges.startswith("bytes="):
            return self.reply(200, data)
        first, _, last = ranges[len("bytes="):].partition("-")
        start = int(first or 0)
        end = min(int(last), size - 1) if last else size - 1
        if start >= size:
            return self.reply(416, b"", {"Content-Range": "bytes */%d" % size})
        return self.reply(206, data[start:end + 1], {"Content-Range": "bytes %d-%d/%d" % (start, end, size)})

    def reply(self, code, body, headers=None):
        self.send_response(code)
        for key, value in (headers or {}).items():
            self.send_header(key, value)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--root", required=True)
    parser.add_argument("--port", type=int, required=True)
    parser.add_argument("--user", required=True)
    parser.add_argument("--password", required=True)
    parser.add_argument("--delay", type=int, default=0)
    parser.add_argument("--salt", default=SALT, help="another salt makes a wrong check code")
    parser.add_argument("--status", default="ok", help="another status: the client cannot connect")
    ARGS = parser.parse_args()
    print("serving %s on http://127.0.0.1:%d/" % (os.path.abspath(ARGS.root), ARGS.port), flush=True)
    ThreadingHTTPServer(("127.0.0.1", ARGS.port), Handler).serve_forever()
