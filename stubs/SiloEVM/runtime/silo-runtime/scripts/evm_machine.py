# Stand-in for the Silo machine of the SiloCloud suite (not rebuilt here).
# "boot --machine-root R --machine-id M --node-id N" starts the machine's resource server in the
# background on 127.0.0.1:8880, writes its process id into R/machine.pid, and returns once the
# server answers. The server answers GET /v1/health, and GET /apps/_host/app.html?app=KEY with a
# small page naming KEY; anything else gets 404.
import argparse, html, os, subprocess, sys, time, urllib.parse, urllib.request
from http.server import BaseHTTPRequestHandler, HTTPServer

PORT = 8880


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        if url.path == "/v1/health":
            self.reply("ok", "text/plain")
        elif url.path == "/apps/_host/app.html":
            key = html.escape(urllib.parse.parse_qs(url.query).get("app", [""])[0])
            self.reply("<!doctype html><title>%s</title><p>Silo app: %s</p>" % (key, key), "text/html")
        else:
            self.send_error(404)

    def reply(self, text, kind):
        body = text.encode()
        self.send_response(200)
        self.send_header("Content-Type", kind + "; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


def answers():
    try:
        with urllib.request.urlopen("http://127.0.0.1:%d/v1/health" % PORT, timeout=1) as r:
            return r.status == 200
    except OSError:
        return False


def main():
    p = argparse.ArgumentParser()
    p.add_argument("command", choices=["boot", "serve"])
    p.add_argument("--machine-root", required=True)
    p.add_argument("--machine-id")
    p.add_argument("--node-id")
    a = p.parse_args()
    if a.command == "serve":
        HTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
    server = subprocess.Popen([sys.executable, __file__, "serve", "--machine-root", a.machine_root],
                              stdin=subprocess.DEVNULL, stdout=subprocess.DEVNULL,
                              stderr=subprocess.DEVNULL, start_new_session=True)
    with open(os.path.join(a.machine_root, "machine.pid"), "w") as f:
        f.write(str(server.pid))
    for _ in range(100):
        if answers():
            return 0
        if server.poll() is not None:
            return 1
        time.sleep(0.1)
    return 1


if __name__ == "__main__":
    sys.exit(main())
