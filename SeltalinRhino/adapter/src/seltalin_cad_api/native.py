"""Client for the plug-in's native TCP server (CadTransportServer framing)."""
import json
import socket
import struct
import threading

MAX_FRAME = 64 * 1024 * 1024  # CadFrameCodec.MaxFrameSize
MAINTENANCE = {"purpose": "maintenance"}


class NativeError(Exception):
    """The native server answered with an error, or could not be reached."""


class NativeBusy(Exception):
    """Another native request holds the connection lock."""


class NativeClient:
    def __init__(self, host, port, timeout, token, host_instance_id):
        self.address = (host, port)
        self.timeout = timeout
        self.token = token
        self.host_instance_id = host_instance_id
        self.ready = False  # the last cad_health answer
        self._lock = threading.Lock()
        self._activation_lock = threading.Lock()  # cad_set_active: native answers it beside a running call

    def call(self, type_, params=None, auth=None, lock_timeout=-1, timeout=None,
             include_delta=None, include_health=None):
        """Sends one request and returns its result; raises NativeError on an error response."""
        request = {"type": type_, "params": params or {},
                   "auth": {"token": self.token, "host_instance_id": self.host_instance_id, **(auth or {})}}
        if include_delta is not None:
            request["include_delta"] = include_delta
        if include_health is not None:
            request["include_health"] = include_health
        payload = json.dumps(request).encode("utf-8")
        lock = self._activation_lock if type_ == "cad_set_active" else self._lock
        if not lock.acquire(timeout=lock_timeout):
            raise NativeBusy()
        try:
            with socket.create_connection(self.address, timeout=timeout or self.timeout) as connection:
                connection.sendall(struct.pack(">I", len(payload)) + payload)
                (length,) = struct.unpack(">I", _receive(connection, 4))
                if length == 0 or length > MAX_FRAME:
                    raise NativeError(f"Invalid native frame length {length}.")
                response = json.loads(_receive(connection, length).decode("utf-8"))
        except (OSError, ValueError) as error:
            raise NativeError(f"CAD backend unavailable: {error}") from error
        finally:
            lock.release()
        if not isinstance(response, dict) or response.get("status") != "success":
            message = response.get("message") if isinstance(response, dict) else None
            raise NativeError(message or "Native CAD command failed.")
        return response.get("result")

    def health(self):
        """Refreshes `ready` with cad_health; keeps the last answer while another call runs."""
        try:
            self.call("cad_health", auth=MAINTENANCE, lock_timeout=0.5, timeout=min(self.timeout, 2))
            self.ready = True
        except NativeBusy:
            pass
        except NativeError:
            self.ready = False
        return self.ready


def _receive(connection, count):
    data = bytearray()
    while len(data) < count:
        chunk = connection.recv(min(count - len(data), 1 << 20))
        if not chunk:
            raise ConnectionError("the native server closed the connection")
        data.extend(chunk)
    return bytes(data)
