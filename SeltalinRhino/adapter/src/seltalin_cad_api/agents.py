"""Agent connections (one per MCP session) and which one the native server lets act."""
import threading
import uuid

from .native import NativeError

MAX_CONNECTIONS = 128  # AdapterConnectionStatus.Render refuses more rows
ANY = object()


class Agents:
    def __init__(self, native):
        self.native = native
        self.connections = {}  # connection_id -> {"name", "generation"}
        self.active = None
        self.generation = 0  # strictly increasing cad_set_active counter
        self.switching = 0
        self._state = threading.Lock()
        self._activation = threading.Lock()

    def add(self, display_name):
        name = "".join(ch for ch in str(display_name or "") if ch.isprintable())
        # The host bounds names by UTF-16 units, so a character outside the BMP counts twice.
        name = name.encode("utf-16-le")[:1024].decode("utf-16-le", "ignore").strip() or "MCP client"
        with self._state:
            if len(self.connections) >= MAX_CONNECTIONS:
                raise OverflowError("Too many MCP connections.")
            connection_id = uuid.uuid4().hex
            self.connections[connection_id] = {"name": name, "generation": 0}
        return connection_id

    def remove(self, connection_id):
        with self._state:
            if self.connections.pop(connection_id, None) is None:
                return False
        try:
            self.activate(None, when_active=connection_id)
        except NativeError:
            with self._state:
                if self.active == connection_id:
                    self.active = None
        return True

    def __contains__(self, connection_id):
        with self._state:
            return connection_id in self.connections

    def auth(self, connection_id):
        """Native auth for a call made on behalf of this connection."""
        with self._state:
            entry = self.connections.get(connection_id)
            return {"connection_id": connection_id, "generation": entry["generation"] if entry else 0}

    def activate(self, connection_id, when_active=ANY):
        """Makes the connection (or none) the active one through cad_set_active."""
        with self._activation:
            with self._state:
                if when_active is not ANY and self.active != when_active:
                    return
                if connection_id is not None and connection_id not in self.connections:
                    raise KeyError(connection_id)
                self.generation += 1
                generation = self.generation
                self.switching += 1
            try:
                self.native.call("cad_set_active", {"connection_id": connection_id, "generation": generation})
                with self._state:
                    entry = self.connections.get(connection_id)
                    if entry:
                        entry["generation"] = generation
                    self.active = connection_id if entry else None
            finally:
                with self._state:
                    self.switching -= 1

    def status(self, host_instance_id):
        ready = self.native.health()
        with self._state:
            return {
                "protocol_version": 1,
                "platform": "rhino",
                "host_instance_id": host_instance_id,
                "backend_ready": ready,
                "state": "switching" if self.switching else "ready" if self.active else "idle",
                "connections": [{"connection_id": key, "display_name": value["name"]}
                                for key, value in self.connections.items()],
                "active_connection_id": self.active,
            }

