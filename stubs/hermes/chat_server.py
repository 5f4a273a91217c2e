# Stand-in for the optional Hermes chat runtime's page server (started detached by start_hermes.py).
# It holds no chat model: it serves a plain chat placeholder page at / (and at each address's own path)
# and a plain page at /image-edit.html, on every address given as an argument (loopback http URLs).
# It exits 1 when an address cannot be bound.
import html
import os
import socket
import sys
import threading
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PAGE = ("<!doctype html><html><head><meta charset='utf-8'><title>{title}</title></head>"
        "<body style='font:14px system-ui;padding:20px'><h3>{title}</h3>{body}</body></html>")


def chat_page():
    body = ("<p>This is the Seltalin stand-in for the optional Hermes chat runtime. "
            "It has no chat model, so it gives no replies.</p>")
    home = os.environ.get("HERMES_HOME")
    if home:
        body += f"<p>HERMES_HOME: {html.escape(home)}</p>"
    return PAGE.format(title="Hermes chat (stand-in)", body=body)


def image_edit_page():
    body = "<p>This is the Seltalin stand-in for the Hermes Image Edit page. It has no editor.</p>"
    return PAGE.format(title="Image Edit (stand-in)", body=body)


class Handler(BaseHTTPRequestHandler):
    chat_paths = {"/"}

    def do_GET(self):
        path = urllib.parse.urlsplit(self.path).path
        if path == "/image-edit.html":
            page, status = image_edit_page(), 200
        elif path in self.chat_paths:
            page, status = chat_page(), 200
        else:
            page, status = PAGE.format(title="Not found", body=""), 404
        data = page.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "text/html; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, format, *args):
        pass


class IPv6Server(ThreadingHTTPServer):
    address_family = socket.AF_INET6


def main(urls):
    servers = []
    for url in urls:
        parts = urllib.parse.urlsplit(url)
        Handler.chat_paths.add(parts.path or "/")
        host = "127.0.0.1" if parts.hostname == "localhost" else parts.hostname
        server_type = IPv6Server if ":" in host else ThreadingHTTPServer
        try:
            servers.append(server_type((host, parts.port or 80), Handler))
        except OSError:
            return 1
    if not servers:
        return 1
    threads = [threading.Thread(target=server.serve_forever, daemon=True) for server in servers]
    for thread in threads:
        thread.start()
    for thread in threads:
        thread.join()
    return 0


if __name__ == "__main__":
    sys.exit(main(sys.argv[1:]))
