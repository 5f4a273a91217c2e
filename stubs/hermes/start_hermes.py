# Stand-in for the launcher of the optional Hermes chat runtime (this folder is a stand-in runtime root).
# The Seltalin panels start it as `<python> start_hermes.py` with this folder as working directory.
# It starts chat_server.py DETACHED on the panels' chat addresses that do not answer yet
# (127.0.0.1:18792 for Rhino, 127.0.0.1:18794 for Grasshopper, or SELTALIN_RHINO_UI_URL /
# SELTALIN_GRASSHOPPER_UI_URL when they are loopback http URLs), waits until every address answers,
# then exits 0; it exits 1 with a message on stderr when they do not answer within 10 seconds.
import ipaddress
import os
import subprocess
import sys
import time
import urllib.error
import urllib.parse
import urllib.request

DEFAULTS = (("SELTALIN_RHINO_UI_URL", "http://127.0.0.1:18792"),
            ("SELTALIN_GRASSHOPPER_UI_URL", "http://127.0.0.1:18794"))
WAIT_SECONDS = 10
DIRECT = urllib.request.build_opener(urllib.request.ProxyHandler({}))


def is_loopback_http(value):
    try:
        parts = urllib.parse.urlsplit(value)
        parts.port
    except ValueError:
        return False
    if parts.scheme != "http" or not parts.hostname:
        return False
    if parts.hostname.lower() == "localhost":
        return True
    try:
        return ipaddress.ip_address(parts.hostname).is_loopback
    except ValueError:
        return False


def addresses():
    urls, seen = [], set()
    for variable, default in DEFAULTS:
        value = (os.environ.get(variable) or "").strip()
        url = value if is_loopback_http(value) else default
        parts = urllib.parse.urlsplit(url)
        key = (parts.hostname, parts.port or 80)
        if key not in seen:
            seen.add(key)
            urls.append(url)
    return urls


def answers(url):
    try:
        with DIRECT.open(url, timeout=2) as response:
            return 200 <= response.status < 300
    except (OSError, urllib.error.URLError):
        return False


def main():
    urls = addresses()
    missing = [url for url in urls if not answers(url)]
    if not missing:
        return 0
    root = os.path.dirname(os.path.abspath(__file__))
    options = {"creationflags": subprocess.DETACHED_PROCESS | subprocess.CREATE_NEW_PROCESS_GROUP} \
        if os.name == "nt" else {"start_new_session": True}
    server = subprocess.Popen(
        [sys.executable, os.path.join(root, "chat_server.py"), *missing],
        cwd=root, stdin=subprocess.DEVNULL, stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL,
        close_fds=True, **options)
    deadline = time.monotonic() + WAIT_SECONDS
    while time.monotonic() < deadline:
        if all(answers(url) for url in missing):
            return 0
        if server.poll() is not None:
            print(f"Hermes stand-in: the chat page server exited with code {server.returncode} "
                  f"(is one of {', '.join(missing)} in use?)", file=sys.stderr)
            return 1
        time.sleep(0.2)
    server.terminate()
    print(f"Hermes stand-in: the chat page server did not answer at {', '.join(missing)} "
          f"within {WAIT_SECONDS} seconds", file=sys.stderr)
    return 1


if __name__ == "__main__":
    sys.exit(main())
