#!/usr/bin/env python3
"""A stand-in for the local web site's print_agent_api.php (the PHP site is not in this repository).

One POST endpoint, /print_agent_api.php on 127.0.0.1, taking the JSON that the print agent's
PrintAgentApiClient sends: action ("poll" or "printed"), store_code, device_id, device_token,
job_id, error_message. It works on the shop database:
- the device must be an active row of print_agent_devices for the store with that code, whose
  device_token_hash is the lowercase hex SHA-256 of the token (as the Back Office's Store Profile
  "Print Agent" provisioning writes it); otherwise {ok:false, error}.
- poll claims the oldest queued (pending, or failed and due) web_order_print_jobs row targeted at
  that device for that store and answers {ok:true, job:{job_id, destination, formatted_order_number,
  store_name, created_at, total, lines:[{description, quantity, unit_price, line_total}]}}, or
  {ok:true, job:null} when none is waiting.
- printed marks that device's job printed.

Database settings: the shared config the programs write (service-db.json under the common
application data folder, /usr/share/PrinoRia/Config under Mono), each value overridable by the
command-line options below.
"""
import argparse
import hashlib
import hmac
import json
import os
import re
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

import pymysql

DEFAULT_DB_CONFIG = "/usr/share/PrinoRia/Config/service-db.json"


def parse_args(argv=None):
    p = argparse.ArgumentParser(description="Stand-in for the web site's print_agent_api.php")
    p.add_argument("--host", default="127.0.0.1")
    p.add_argument("--port", type=int, default=8088)
    p.add_argument("--db-config", default=DEFAULT_DB_CONFIG)
    p.add_argument("--db-host")
    p.add_argument("--db-port", type=int)
    p.add_argument("--db-name")
    p.add_argument("--db-user")
    p.add_argument("--db-password")
    return p.parse_args(argv)


def db_settings(args):
    """Reads the shared JSON config on each call (so setup done after start is seen); options win."""
    cfg = {"host": "127.0.0.1", "port": 3306, "database": "", "username": "", "password": ""}
    if os.path.exists(args.db_config):
        with open(args.db_config, encoding="utf-8-sig") as f:
            text = f.read()
        for key in ("host", "database", "username", "password"):
            m = re.search(r'"%s"\s*:\s*"((?:\\.|[^\\"])*)"' % key, text, re.I)
            if m:
                cfg[key] = json.loads('"%s"' % m.group(1))
        m = re.search(r'"port"\s*:\s*(\d+)', text, re.I)
        if m:
            cfg["port"] = int(m.group(1))
    for key, value in (("host", args.db_host), ("port", args.db_port), ("database", args.db_name),
                       ("username", args.db_user), ("password", args.db_password)):
        if value is not None:
            cfg[key] = value
    if not cfg["database"] or not cfg["username"]:
        raise RuntimeError("The web site's database settings are not configured.")
    return cfg


def connect(args):
    c = db_settings(args)
    return pymysql.connect(host=c["host"], port=int(c["port"]), user=c["username"], password=c["password"],
                           database=c["database"], charset="utf8mb4", autocommit=False)


def find_device(cur, store_code, device_id, token):
    """Returns the store's id and name when the device is active and the token's hash matches."""
    cur.execute(
        "SELECT s.id, s.name, d.device_token_hash FROM print_agent_devices d "
        "JOIN stores s ON s.id=d.store_id "
        "WHERE s.code=%s AND d.device_id=%s AND d.active=1 LIMIT 1",
        (store_code, device_id))
    row = cur.fetchone()
    token_hash = hashlib.sha256(token.encode("utf-8")).hexdigest()
    if row is None or not token or not hmac.compare_digest((row[2] or "").lower(), token_hash):
        return None
    return row[0], row[1]


def order_number(stub_no, simple_no, order_no):
    # The same choice the service host's web-order slip makes: the daily stub number padded to
    # seven digits, else the simple order number padded to nine, else order_no as stored.
    if stub_no and stub_no > 0:
        return "%07d" % stub_no
    if simple_no and simple_no > 0:
        return "%09d" % simple_no
    return order_no or ""


def poll(cur, store_id, store_name, device_id):
    while True:
        cur.execute(
            "SELECT j.id, j.web_order_id FROM web_order_print_jobs j "
            "JOIN web_orders wo ON wo.id=j.web_order_id "
            "WHERE j.store_id=%s AND j.target_device=%s AND j.status IN ('pending','failed') "
            "AND j.attempts < 10 AND (j.next_attempt_at IS NULL OR j.next_attempt_at <= NOW()) "
            "AND wo.status<>'cancelled' "
            "ORDER BY j.requested_at, j.id LIMIT 1",
            (store_id, device_id))
        row = cur.fetchone()
        if row is None:
            return None
        job_id, web_order_id = row
        # Claimed only while still queued, so two agents never get the same job.
        claimed = cur.execute(
            "UPDATE web_order_print_jobs SET status='printing', attempts=attempts+1, started_at=NOW(), "
            "error_text=NULL WHERE id=%s AND status IN ('pending','failed')", (job_id,))
        if claimed == 1:
            break
    cur.execute(
        "SELECT daily_order_stub_no, simple_order_no, order_no, created_at, total "
        "FROM web_orders WHERE id=%s", (web_order_id,))
    stub_no, simple_no, order_no, created_at, total = cur.fetchone()
    cur.execute(
        "SELECT description, qty, unit_price, line_total FROM web_order_items "
        "WHERE web_order_id=%s ORDER BY id", (web_order_id,))
    lines = [{"description": d if d is not None else "Item", "quantity": float(q), "unit_price": float(u),
              "line_total": float(t)} for d, q, u, t in cur.fetchall()]
    return {
        "job_id": job_id,
        "destination": "packing",
        "formatted_order_number": order_number(stub_no, simple_no, order_no),
        "store_name": store_name,
        "created_at": created_at.strftime("%Y-%m-%d %H:%M") if created_at else "",
        "total": float(total or 0),
        "lines": lines,
    }


def printed(cur, store_id, device_id, job_id):
    return cur.execute(
        "UPDATE web_order_print_jobs SET status='printed', printed_at=NOW(), next_attempt_at=NULL, "
        "error_text=NULL WHERE id=%s AND store_id=%s AND target_device=%s",
        (job_id, store_id, device_id)) == 1


def handle(args, req):
    action = str(req.get("action") or "")
    store_code = str(req.get("store_code") or "")
    device_id = str(req.get("device_id") or "")
    token = str(req.get("device_token") or "")
    conn = connect(args)
    try:
        with conn.cursor() as cur:
            device = find_device(cur, store_code, device_id, token)
            if device is None:
                return {"ok": False, "error": "Print Agent device or token is not valid."}
            store_id, store_name = device
            if action == "poll":
                result = {"ok": True, "job": poll(cur, store_id, store_name, device_id)}
            elif action == "printed":
                try:
                    job_id = int(req.get("job_id") or 0)
                except (TypeError, ValueError):
                    job_id = 0
                if job_id <= 0 or not printed(cur, store_id, device_id, job_id):
                    return {"ok": False, "error": "Print job not found for this device."}
                result = {"ok": True}
            else:
                return {"ok": False, "error": "Unknown action."}
        conn.commit()
        return result
    finally:
        conn.close()


class Handler(BaseHTTPRequestHandler):
    args = None

    def answer(self, status, body):
        data = json.dumps(body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        if self.path.split("?")[0] != "/print_agent_api.php":
            return self.answer(404, {"ok": False, "error": "Not found."})
        try:
            length = int(self.headers.get("Content-Length") or 0)
            req = json.loads(self.rfile.read(length).decode("utf-8") or "{}")
            if not isinstance(req, dict):
                raise ValueError
        except ValueError:
            return self.answer(400, {"ok": False, "error": "Invalid JSON request."})
        try:
            self.answer(200, handle(self.args, req))
        except Exception as ex:  # database down, settings missing, schema missing
            self.answer(500, {"ok": False, "error": str(ex)})

    def do_GET(self):
        self.answer(405, {"ok": False, "error": "Use POST."})


def main(argv=None):
    args = parse_args(argv)
    Handler.args = args
    server = HTTPServer((args.host, args.port), Handler)
    print("print_agent_api stand-in on http://%s:%d/print_agent_api.php" % (args.host, args.port), flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        server.server_close()


if __name__ == "__main__":
    sys.exit(main())
