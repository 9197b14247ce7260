#!/usr/bin/env python3
"""A stand-in for the WinSMS HTTP gateway (https://api.winsms.co.za/api/batchmessage.asp) that the service
host's day-end SMS worker calls.

It listens on 127.0.0.1 and takes the same GET request: /api/batchmessage.asp with either apikey or
User and Password, Message, Numbers (numbers ending in ';') and Delivery. Each message is logged, one
line per recipient, to stdout and to messages.log in the data folder, and answered the way the gateway
does: one "number=message id" pair per recipient. A request without credentials, message or numbers is
answered with an ERROR line, which the worker counts as a failure.

    sms_gateway.py [--host 127.0.0.1] [--port 8092] [--data-dir DIR]
Point the worker at it with the config row sms_winsms_url = http://127.0.0.1:8092/api/batchmessage.asp.
"""
import argparse
import datetime
import itertools
import os
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, urlsplit


def main(argv=None):
    p = argparse.ArgumentParser(description="Stand-in for the WinSMS gateway")
    p.add_argument("--host", default="127.0.0.1")
    p.add_argument("--port", type=int, default=8092)
    p.add_argument("--data-dir", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "..", ".run", "sms-gateway"))
    args = p.parse_args(argv)
    data_dir = os.path.abspath(args.data_dir)
    os.makedirs(data_dir, exist_ok=True)
    log_path = os.path.join(data_dir, "messages.log")
    ids = itertools.count(int(datetime.datetime.now().timestamp()))

    class Handler(BaseHTTPRequestHandler):
        def do_GET(self):
            parts = urlsplit(self.path)
            if parts.path.lower() != "/api/batchmessage.asp":
                return self.answer(404, "ERROR: not found")
            q = {k.lower(): v[0] for k, v in parse_qs(parts.query, keep_blank_values=True).items()}
            has_key = bool(q.get("apikey"))
            if not has_key and not (q.get("user") and q.get("password")):
                return self.answer(200, "ERROR: authentication required")
            message = q.get("message", "")
            numbers = [n.strip() for n in q.get("numbers", "").split(";") if n.strip()]
            if not message or not numbers:
                return self.answer(200, "ERROR: message and numbers are required")
            now = datetime.datetime.now().strftime("%Y-%m-%d %H:%M:%S")
            who = "apikey" if has_key else "user " + q["user"]
            replies = []
            with open(log_path, "a", encoding="utf-8") as f:
                for number in numbers:
                    message_id = next(ids)
                    line = "%s to=%s id=%d (%s): %s" % (now, number, message_id, who, message)
                    print(line, flush=True)
                    f.write(line + "\n")
                    replies.append("%s=%d" % (number, message_id))
            self.answer(200, ";".join(replies))

        def answer(self, status, text):
            data = text.encode("utf-8")
            self.send_response(status)
            self.send_header("Content-Type", "text/plain; charset=utf-8")
            self.send_header("Content-Length", str(len(data)))
            self.end_headers()
            self.wfile.write(data)

        def log_message(self, fmt, *a):
            pass

    server = HTTPServer((args.host, args.port), Handler)
    print("SMS gateway stand-in listening on http://%s:%d/api/batchmessage.asp (log %s)" % (args.host, args.port, log_path), flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    return 0


if __name__ == "__main__":
    sys.exit(main())
