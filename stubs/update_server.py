#!/usr/bin/env python3
"""Stand-in for the game's update server (updater.php and launcher.php), for
running and testing the launcher here; not the real server.

    python3 stubs/update_server.py PORT CLIENT_FOLDER NEWS_FILE

Serves on 127.0.0.1:PORT:
  POST /updater.php   the manifest, computed from CLIENT_FOLDER at each request
  GET  /files/<path>  a file of CLIENT_FOLDER
  GET  /launcher.php  the links and news of NEWS_FILE (JSON)
"""
import json
import os
import sys
import urllib.parse
import zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

BINARY = "/otclient_gl_x64.exe"


def crc32(path):
    crc = 0
    with open(path, "rb") as f:
        for block in iter(lambda: f.read(65536), b""):
            crc = zlib.crc32(block, crc)
    return "%08x" % crc


def manifest(folder, host):
    if not os.path.isdir(folder):
        return {"error": "Pasta do cliente não encontrada no servidor."}
    files, binary = {}, None
    for root, _, names in os.walk(folder):
        for name in names:
            path = os.path.join(root, name)
            key = "/" + os.path.relpath(path, folder).replace(os.sep, "/")
            if key == BINARY:   # named as a file, without the leading "/"
                binary = {"file": key[1:], "checksum": crc32(path)}
            else:
                files[key] = crc32(path)
    answer = {"url": "http://%s/files" % host, "files": files}
    if binary:
        answer["binary"] = binary
    return answer


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def reply(self, status, body, kind="application/json; charset=utf-8"):
        if not isinstance(body, bytes):
            body = json.dumps(body, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if self.path != "/updater.php":
            return self.reply(404, {"error": "not found"})
        try:
            json.loads(body)
        except ValueError:
            return self.reply(200, {"error": "Pedido inválido."})
        host = self.headers.get("Host") or "127.0.0.1:%d" % self.server.server_port
        self.reply(200, manifest(self.server.folder, host))

    def do_GET(self):
        path = urllib.parse.urlsplit(self.path).path
        if path == "/launcher.php":
            try:
                with open(self.server.news, encoding="utf-8") as f:
                    return self.reply(200, json.load(f))
            except (OSError, ValueError) as e:
                return self.reply(200, {"news": [], "error": "Notícias indisponíveis: %s" % e})
        if path.startswith("/files/"):
            root = os.path.realpath(self.server.folder)
            local = os.path.realpath(os.path.join(root, urllib.parse.unquote(path[len("/files/"):])))
            if local.startswith(root + os.sep) and os.path.isfile(local):
                with open(local, "rb") as f:
                    return self.reply(200, f.read(), "application/octet-stream")
        self.reply(404, {"error": "not found"})

    def log_message(self, form, *args):
        sys.stderr.write("update_server: %s\n" % (form % args))


def main():
    if len(sys.argv) != 4:
        sys.exit("usage: update_server.py PORT CLIENT_FOLDER NEWS_FILE")
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    server.folder, server.news = sys.argv[2], sys.argv[3]
    print("update server on http://127.0.0.1:%d/updater.php" % server.server_port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
