#!/usr/bin/env python3
"""Stand-in for the registration server's reporting part (the maker's can't be had): takes the
client's usage statistics and log uploads on loopback HTTP and keeps them in a folder.

  python3 reg_server.py [--port 8766] [--out received]

POST /v1/sendusage (JSON) is appended to <out>/usage.jsonl; POST /v1/sendlogs (a zip, sent
chunked) is saved as <out>/logs-<n>.zip. Anything else gets 404. For a try, set the client's
reg_server_hostname to 127.0.0.1:<port>.
"""
import argparse, http.server, json, os

OUT = "received"


class Handler(http.server.BaseHTTPRequestHandler):
    def body(self):
        if self.headers.get("Transfer-Encoding", "").lower() == "chunked":
            data = b""
            while True:
                size = int(self.rfile.readline().split(b";")[0].strip(), 16)
                if size == 0:
                    self.rfile.readline()
                    return data
                data += self.rfile.read(size)
                self.rfile.readline()
        return self.rfile.read(int(self.headers.get("Content-Length", 0)))

    def do_POST(self):
        data = self.body()
        os.makedirs(OUT, exist_ok=True)
        if self.path == "/v1/sendusage":
            with open(os.path.join(OUT, "usage.jsonl"), "a") as f:
                f.write(json.dumps({"agent": self.headers.get("User-Agent"), "stat": json.loads(data)}) + "\n")
        elif self.path == "/v1/sendlogs":
            n = len([x for x in os.listdir(OUT) if x.startswith("logs-")])
            with open(os.path.join(OUT, "logs-%d.zip" % n), "wb") as f:
                f.write(data)
        else:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Length", "0")
        self.end_headers()


def main():
    global OUT
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=8766)
    parser.add_argument("--out", default=OUT)
    args = parser.parse_args()
    OUT = args.out
    print("listening on http://127.0.0.1:%d" % args.port)
    http.server.ThreadingHTTPServer(("127.0.0.1", args.port), Handler).serve_forever()


if __name__ == "__main__":
    main()
