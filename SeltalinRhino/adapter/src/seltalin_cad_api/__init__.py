"""Seltalin MCP adapter: bridges MCP clients to the plug-in's native CAD server."""
