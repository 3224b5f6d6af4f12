# Stand-in for the workbench service that the launcher starts. The real service is a separate
# program that this repository does not hold; this one only answers what the launcher asks for:
# /api/settings, /api/busy and a small page at /.
import json
import os
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def settings():
    try:
        with open(os.path.join("data", "settings.json"), encoding="utf-8") as f:
            data = json.load(f)
    except (OSError, ValueError):
        data = {}
    data.setdefault("webui_port", 8770)
    return data


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path == "/api/settings":
            self.send(json.dumps(settings()), "application/json")
        elif self.path == "/api/busy":
            queue = os.path.join("data", "queue")
            busy = os.path.isdir(queue) and any(os.scandir(queue))
            self.send(json.dumps({"busy": busy}), "application/json")
        elif self.path == "/":
            self.send("<!doctype html><html><head><meta charset=\"utf-8\"><title>Workbench</title></head>"
                      "<body><h1>Workbench</h1></body></html>", "text/html; charset=utf-8")
        else:
            self.send_error(404)

    def send(self, body, kind):
        data = body.encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    port = int(settings()["webui_port"])
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    print("workbench listening on http://127.0.0.1:%d/" % port, flush=True)
    server.serve_forever()
