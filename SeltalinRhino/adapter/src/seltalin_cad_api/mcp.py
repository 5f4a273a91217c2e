"""MCP JSON-RPC methods mapped onto the native CAD commands."""
import json

from .native import MAINTENANCE, NativeError

DEFAULT_PROTOCOL_VERSION = "2025-06-18"
HINTS = {"read_only": "readOnlyHint", "destructive": "destructiveHint",
         "idempotent": "idempotentHint", "open_world": "openWorldHint"}


class RpcError(Exception):
    def __init__(self, code, message):
        super().__init__(message)
        self.code = code


def initialize(agents, params):
    """Creates a connection for the client; returns (connection_id, result)."""
    client = params.get("clientInfo") if isinstance(params.get("clientInfo"), dict) else {}
    try:
        connection_id = agents.add(client.get("name"))
    except OverflowError as error:
        raise RpcError(-32000, str(error))
    try:
        agents.activate(connection_id, when_active=None)  # the first connection becomes active
    except NativeError:
        pass  # the panel can activate it once the backend answers
    version = params.get("protocolVersion")
    return connection_id, {
        "protocolVersion": version if isinstance(version, str) else DEFAULT_PROTOCOL_VERSION,
        "capabilities": {"tools": {}, "resources": {}, "prompts": {}},
        "serverInfo": {"name": "seltalin", "version": "1.0.0"},
    }


def call(agents, connection_id, method, params):
    """Answers one MCP request other than initialize."""
    native = agents.native
    agent = agents.auth(connection_id)
    if method == "ping":
        return {}
    if method == "tools/list":
        actions = native.call("cad_list_actions", auth=MAINTENANCE).get("actions", [])
        return {"tools": [_tool(action) for action in actions]}
    if method == "tools/call":
        name, arguments = params.get("name"), params.get("arguments") or {}
        if not isinstance(name, str) or not isinstance(arguments, dict):
            raise RpcError(-32602, "tools/call needs a tool name and an arguments object.")
        try:
            result = native.call("cad_call_action", {"action": name, "arguments": arguments}, auth=agent,
                                 include_delta=params.get("include_delta"),
                                 include_health=params.get("include_health"))
        except NativeError as error:
            return {"content": [{"type": "text", "text": str(error)}], "isError": True}
        return _tool_result(result)
    if method == "resources/list":
        resources = native.call("cad_list_resources", auth=MAINTENANCE).get("resources", [])
        return {"resources": [_resource(item, "uri") for item in resources]}
    if method == "resources/templates/list":
        templates = native.call("cad_list_resources", auth=MAINTENANCE).get("resource_templates", [])
        return {"resourceTemplates": [_resource(item, "uri_template", "uriTemplate") for item in templates]}
    if method == "resources/read":
        contents = native.call("cad_read_resource", {"uri": params.get("uri")}, auth=agent).get("contents", [])
        return {"contents": [{"uri": item.get("uri"), "mimeType": _mime(item) or "text/plain",
                              "text": item.get("text", "")} for item in contents]}
    if method == "prompts/list":
        prompts = native.call("cad_list_prompts", auth=MAINTENANCE).get("prompts", [])
        return {"prompts": [{key: item[key] for key in ("name", "description", "arguments") if key in item}
                            for item in prompts]}
    if method == "prompts/get":
        prompt = native.call("cad_get_prompt", {"name": params.get("name"), "arguments": params.get("arguments") or {}},
                             auth=agent)
        return {"description": prompt.get("description", ""), "messages": prompt.get("messages", [])}
    raise RpcError(-32601, f"Method not found: {method}")


def _tool(action):
    tool = {"name": action["name"], "description": action.get("description", ""),
            "inputSchema": action.get("input_schema") or {"type": "object", "properties": {}}}
    annotations = {HINTS[key]: value for key, value in (action.get("annotations") or {}).items()
                   if key in HINTS and value is not None}
    if annotations:
        tool["annotations"] = annotations
    return tool


def _tool_result(result):
    content = []
    for item in result.get("content") or []:
        if item.get("type") == "image":
            content.append({"type": "image", "data": item.get("data_base64") or item.get("data", ""),
                            "mimeType": _mime(item) or "image/png"})
        elif item.get("type") == "text":
            content.append({"type": "text", "text": item.get("text", "")})
        else:
            content.append({"type": "text", "text": json.dumps(item)})
    output = {"content": content, "isError": bool(result.get("is_error"))}
    if isinstance(result.get("structured_content"), dict):
        output["structuredContent"] = result["structured_content"]
    return output


def _resource(item, uri_key, mcp_key="uri"):
    resource = {mcp_key: item.get(uri_key), "name": item.get("name") or item.get(uri_key)}
    if item.get("description"):
        resource["description"] = item["description"]
    if _mime(item):
        resource["mimeType"] = _mime(item)
    return resource


def _mime(item):
    return item.get("mime_type") or item.get("mimeType")
