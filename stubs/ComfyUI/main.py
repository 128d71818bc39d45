# Stand-in for ComfyUI's main.py: serves GET /system_stats on 127.0.0.1:8188, reporting its own path and the
# arguments it was started with, as the bridge and the launcher's status check read them.
import json
import os
import platform
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path != "/system_stats":
            self.send_error(404)
            return
        argv = [os.path.abspath(__file__)] + sys.argv[1:]
        body = json.dumps({"system": {"os": platform.system(), "python_version": sys.version, "argv": argv}, "devices": []}).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


server = ThreadingHTTPServer(("127.0.0.1", 8188), Handler)
try:
    print("ComfyUI stand-in started on 127.0.0.1:8188 with arguments:", " ".join(sys.argv[1:]), flush=True)
except OSError:
    pass
server.serve_forever()
