"""Seltalin MCP adapter process, started by the plug-in's AdapterProcessHost.

python -m seltalin_cad_api.server --port P --endpoint-file F --panel-root R
"""
import argparse
import hmac
import json
import os
import re
import signal
import sys
import tempfile
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

from . import mcp
from .agents import Agents
from .native import NativeClient, NativeError

MAX_BODY = 64 * 1024 * 1024
PANEL_PATH = re.compile(r"^/panel/[a-z]+/$")


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    server_version = "Seltalin"

    def log_message(self, *args):
        pass  # stderr is the host's startup diagnostic; keep it for failures

    def do_GET(self):
        url = urlsplit(self.path)
        if url.path == "/control/status":
            if self._authorized():
                self._json(200, self.server.agents.status(self.server.host_instance_id))
        elif PANEL_PATH.match(url.path):
            self._panel(parse_qs(url.query).get("launch", [""])[0])
        elif url.path == "/mcp":
            self._send(405, headers={"Allow": "POST, DELETE"})  # no server-initiated stream
        else:
            self._send(404)

    def do_POST(self):
        path = urlsplit(self.path).path
        if path == "/control/activate":
            if self._authorized():
                self._activate()
        elif path == "/mcp":
            self._mcp()
        else:
            self._send(404)

    def do_DELETE(self):
        if urlsplit(self.path).path != "/mcp":
            return self._send(404)
        session = self.headers.get("Mcp-Session-Id")
        if not session:
            return self._send(400)
        self._send(204 if self.server.agents.remove(session) else 404)

    def _authorized(self):
        supplied = self.headers.get("X-Seltalin-Control-Token", "").encode()
        expected = self.server.control_token.encode()
        if expected and hmac.compare_digest(supplied, expected):
            return True
        self._json(403, {"error": "forbidden"})
        return False

    def _panel(self, launch):
        expected = self.server.launch_id.encode()
        page = os.path.join(self.server.panel_root, "panel", "index.html")
        if not expected or not hmac.compare_digest(launch.encode(), expected) or not os.path.isfile(page):
            return self._send(404)
        with open(page, "rb") as file:
            self._send(200, file.read(), "text/html; charset=utf-8")

    def _activate(self):
        body = self._body()
        connection_id = body.get("connection_id") if isinstance(body, dict) else None
        if not isinstance(connection_id, str):
            return self._json(400, {"error": "connection_id is required"})
        try:
            self.server.agents.activate(connection_id)
        except KeyError:
            return self._json(404, {"error": "unknown connection"})
        except NativeError as error:
            return self._json(502, {"error": str(error)})
        self._json(200, {"active_connection_id": connection_id})

    def _mcp(self):
        origin = self.headers.get("Origin")
        if origin and urlsplit(origin).hostname not in ("127.0.0.1", "localhost"):
            return self._send(403)  # DNS rebinding guard required by the MCP transport
        message = self._body()
        if not isinstance(message, dict) or message.get("jsonrpc") != "2.0":
            return self._json(400, _error(None, -32700 if message is None else -32600, "Invalid JSON-RPC message."))
        method, params, request_id = message.get("method"), message.get("params") or {}, message.get("id")
        agents, headers = self.server.agents, {}
        if method != "initialize":
            session = self.headers.get("Mcp-Session-Id")
            if not session:
                return self._json(400, _error(request_id, -32600, "Missing Mcp-Session-Id."))
            if session not in agents:
                return self._json(404, _error(request_id, -32001, "Unknown MCP session."))
        if "id" not in message or "method" not in message:
            return self._send(202)  # a notification, or a response from the client
        try:
            if not isinstance(params, dict):
                raise mcp.RpcError(-32602, "params must be an object.")
            if method == "initialize":
                session, result = mcp.initialize(agents, params)
                headers["Mcp-Session-Id"] = session
            else:
                result = mcp.call(agents, session, method, params)
            reply = {"jsonrpc": "2.0", "id": request_id, "result": result}
        except mcp.RpcError as error:
            reply = _error(request_id, error.code, str(error))
        except NativeError as error:
            reply = _error(request_id, -32000, str(error))
        self._json(200, reply, headers)

    def _body(self):
        try:
            if "chunked" in self.headers.get("Transfer-Encoding", "").lower():
                data = b""  # how the .NET MCP SDK sends its messages
                while size := int(self.rfile.readline(1024).split(b";")[0], 16):
                    if len(data) + size > MAX_BODY:
                        raise ValueError("body too large")
                    data += self.rfile.read(size)
                    self.rfile.readline(1024)  # the CRLF after each chunk
                while self.rfile.readline(1024).strip():
                    pass  # trailer fields
                return json.loads(data.decode("utf-8"))
            length = int(self.headers.get("Content-Length") or 0)
            if 0 <= length <= MAX_BODY:
                return json.loads(self.rfile.read(length).decode("utf-8"))
        except ValueError:
            pass
        self.close_connection = True
        return None

    def _json(self, code, value, headers=None):
        self._send(code, json.dumps(value).encode("utf-8"), "application/json", headers)

    def _send(self, code, body=b"", content_type=None, headers=None):
        self.send_response(code)
        if content_type:
            self.send_header("Content-Type", content_type)
        self.send_header("Cache-Control", "no-store")
        if code >= 400:
            self.send_header("Connection", "close")  # an unread request body must not become the next request
        self.send_header("Content-Length", str(len(body)))
        for name, value in (headers or {}).items():
            self.send_header(name, value)
        self.end_headers()
        self.wfile.write(body)


def _error(request_id, code, message):
    return {"jsonrpc": "2.0", "id": request_id, "error": {"code": code, "message": message}}


def host_alive(pid):
    if os.name == "nt":
        import ctypes
        kernel = ctypes.windll.kernel32
        handle = kernel.OpenProcess(0x00100000, False, pid)  # SYNCHRONIZE
        if not handle:
            return False
        try:
            return kernel.WaitForSingleObject(handle, 0) == 0x102  # WAIT_TIMEOUT: still running
        finally:
            kernel.CloseHandle(handle)
    try:
        os.kill(pid, 0)
    except ProcessLookupError:
        return False
    except PermissionError:
        pass
    return True


def write_endpoint(path, record):
    folder = os.path.dirname(os.path.abspath(path))
    os.makedirs(folder, exist_ok=True)
    descriptor, temporary = tempfile.mkstemp(dir=folder, suffix=".tmp")
    try:
        with os.fdopen(descriptor, "w", encoding="utf-8") as file:
            json.dump(record, file)
        os.replace(temporary, path)
    except BaseException:
        os.unlink(temporary)
        raise


def remove_endpoint(path, launch_id):
    try:
        with open(path, encoding="utf-8") as file:
            owned = json.load(file).get("adapter_launch_id") == launch_id
        if owned:
            os.remove(path)  # after closing it: Windows refuses to remove an open file
    except (OSError, ValueError):
        pass


def main(argv=None):
    parser = argparse.ArgumentParser(prog="python -m seltalin_cad_api.server")
    parser.add_argument("--port", type=int, default=0)
    parser.add_argument("--endpoint-file", required=True)
    parser.add_argument("--panel-root", required=True)
    args = parser.parse_args(argv)
    env = os.environ
    host_instance_id = env.get("SELTALIN_HOST_INSTANCE_ID", "")
    launch_id = env.get("SELTALIN_ADAPTER_LAUNCH_ID", "")
    native = NativeClient(env.get("SELTALIN_CAD_HOST", "127.0.0.1"), int(env["SELTALIN_CAD_PORT"]),
                          float(env.get("SELTALIN_CAD_TIMEOUT") or 210), env.get("SELTALIN_CAD_TOKEN", ""),
                          host_instance_id)

    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.daemon_threads = True
    server.agents = Agents(native)
    server.host_instance_id = host_instance_id
    server.launch_id = launch_id
    server.control_token = env.get("SELTALIN_CONTROL_TOKEN", "")
    server.panel_root = args.panel_root
    threading.Thread(target=server.serve_forever, daemon=True).start()

    control_url = f"http://127.0.0.1:{server.server_address[1]}/"
    write_endpoint(args.endpoint_file, {"host_instance_id": host_instance_id, "adapter_launch_id": launch_id,
                                        "control_url": control_url, "mcp_url": control_url + "mcp"})
    stop = threading.Event()
    for signum in (signal.SIGTERM, signal.SIGINT):
        signal.signal(signum, lambda *_: stop.set())
    host_pid = int(env.get("SELTALIN_HOST_PID") or 0)
    try:
        while not stop.wait(1.0):
            if host_pid and not host_alive(host_pid):
                break
    finally:
        remove_endpoint(args.endpoint_file, launch_id)
        server.shutdown()
        server.server_close()
    return 0


if __name__ == "__main__":
    sys.exit(main())
