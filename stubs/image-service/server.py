# Stand-in for the Banana / segmentation / upscale HTTP image services that Image Edit calls.
# Those services are AI models; this stand-in only checks the request shape and hands the input back.
#   python3 stubs/image-service/server.py --port N [--token T]   (127.0.0.1 only; --port 0 = any free port)
# Generic contract (any path not ending in /v1/segment):
#   {operation, image:{mime_type, data_base64}, prompt, options} -> {"image": {mime_type, data_base64}} (the input)
# Segmentation contract (/v1/segment):
#   {image:{media_type, data_base64}, prompt:{text, boxes}, confidence_threshold, max_results,
#    outputs:{instances, union_mask}} -> one instance covering the whole image, mask = the input image.
import argparse
import base64
import binascii
import json
import struct
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

MAX_BODY_BYTES = 64 * 1024 * 1024


class BadRequest(Exception):
    pass


def image_size(data):
    """(width, height) from a PNG IHDR chunk or a JPEG SOFn marker."""
    if data[:8] == b"\x89PNG\r\n\x1a\n" and data[12:16] == b"IHDR" and len(data) >= 24:
        return struct.unpack(">II", data[16:24])
    if data[:2] == b"\xff\xd8":
        i = 2
        while i + 4 <= len(data):
            if data[i] != 0xFF:
                break
            marker = data[i + 1]
            if marker == 0xFF:
                i += 1
                continue
            if marker == 0x01 or 0xD0 <= marker <= 0xD8:
                i += 2
                continue
            length = struct.unpack(">H", data[i + 2:i + 4])[0]
            if 0xC0 <= marker <= 0xCF and marker not in (0xC4, 0xC8, 0xCC):
                if i + 9 > len(data):
                    break
                height, width = struct.unpack(">HH", data[i + 5:i + 9])
                return width, height
            i += 2 + length
    raise BadRequest("image is not a PNG or JPEG whose size can be read")


def read_image(value, type_key):
    if not isinstance(value, dict):
        raise BadRequest("image must be an object")
    media_type = value.get(type_key)
    encoded = value.get("data_base64")
    if not isinstance(media_type, str) or not isinstance(encoded, str):
        raise BadRequest(f"image needs {type_key} and data_base64 strings")
    try:
        data = base64.b64decode(encoded, validate=True)
    except (binascii.Error, ValueError):
        raise BadRequest("image data_base64 is not valid base64")
    if not data:
        raise BadRequest("image data is empty")
    return media_type, encoded, data


def generic(body):
    if not isinstance(body.get("operation"), str) or not isinstance(body.get("prompt"), str) \
            or not isinstance(body.get("options"), dict):
        raise BadRequest("body needs operation, image, prompt and options")
    mime_type, encoded, _ = read_image(body.get("image"), "mime_type")
    return {"image": {"mime_type": mime_type, "data_base64": encoded}}


def segment(body):
    prompt = body.get("prompt")
    outputs = body.get("outputs")
    threshold = body.get("confidence_threshold")
    max_results = body.get("max_results")
    if not isinstance(prompt, dict) or not isinstance(prompt.get("text"), str) \
            or not isinstance(prompt.get("boxes"), list):
        raise BadRequest("prompt must be {text, boxes}")
    if not isinstance(threshold, (int, float)) or isinstance(threshold, bool) \
            or not isinstance(max_results, int) or isinstance(max_results, bool):
        raise BadRequest("confidence_threshold and max_results must be numbers")
    if not isinstance(outputs, dict) or not isinstance(outputs.get("instances"), bool) \
            or not isinstance(outputs.get("union_mask"), bool):
        raise BadRequest("outputs must be {instances, union_mask} booleans")
    media_type, encoded, data = read_image(body.get("image"), "media_type")
    width, height = image_size(data)
    mask = {"encoding": "base64", "media_type": media_type, "data_base64": encoded}
    instance = {"index": 0, "score": 1.0, "box_xyxy": [0, 0, width, height],
                "area_pixels": width * height, "mask": mask}
    return {"instances": [instance] if outputs["instances"] and max_results >= 1 else [],
            "union_mask": mask if outputs["union_mask"] else None}


class Handler(BaseHTTPRequestHandler):
    token = None

    def do_POST(self):
        try:
            length = int(self.headers.get("Content-Length", ""))
        except ValueError:
            return self.reply(400, {"error": "Content-Length is required"})
        if length < 0 or length > MAX_BODY_BYTES:
            return self.reply(413, {"error": "body too large"})
        raw = self.rfile.read(length)
        if self.token and self.headers.get("Authorization", "") != "Bearer " + self.token:
            return self.reply(401, {"error": "unauthorized"})
        try:
            try:
                body = json.loads(raw.decode("utf-8"))
            except (UnicodeDecodeError, ValueError):
                raise BadRequest("body is not JSON")
            if not isinstance(body, dict):
                raise BadRequest("body must be a JSON object")
            path = self.path.split("?", 1)[0].rstrip("/")
            result = segment(body) if path.endswith("/v1/segment") else generic(body)
        except BadRequest as error:
            return self.reply(400, {"error": str(error)})
        self.reply(200, result)

    def reply(self, status, payload):
        data = json.dumps(payload).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        if status == 401:
            self.send_header("WWW-Authenticate", "Bearer")
        self.end_headers()
        self.wfile.write(data)


def main():
    parser = argparse.ArgumentParser(description="Stand-in image services (Banana / segmentation / upscale).")
    parser.add_argument("--port", type=int, required=True)
    parser.add_argument("--token")
    args = parser.parse_args()
    Handler.token = args.token
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print(f"listening on http://127.0.0.1:{server.server_address[1]}", flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        server.server_close()
    return 0


if __name__ == "__main__":
    sys.exit(main())
