#!/usr/bin/env python3
"""A stand-in for the online-ordering cloud API (the web shop's store-sync API is not in this repository).

It answers what the service host's PrinoRia.SyncService.ApiClient sends, on 127.0.0.1, under
/api/v1/store-sync/:
- every request must carry X-PrinoRia-Key-Id, X-PrinoRia-Store-Id, X-PrinoRia-Timestamp (Unix seconds,
  within 5 minutes) and X-PrinoRia-Signature = hex HMAC-SHA256(secret, METHOD \\n path?query \\n timestamp
  \\n sha256(body)); the key must be in keys.json and belong to that store, otherwise 401.
- POST catalog/events {"events":[...]}: each event's payload must hash (canonical JSON, SHA-256) to its
  payload_sha256; it is recorded and answered applied, duplicate (event id seen before), stale (an older
  version than the one held) or rejected with an error message.
- POST catalog/images/<sha256> {content_base64, content_type, filename}: the bytes must hash to the path's
  sha256; they are saved under images/ and answered applied, or duplicate when already held.
- GET orders/pending?cursor=N&limit=M: pending order events after the cursor. Orders come from files a
  person drops into orders-inbox/ (see example-order.json); each new file becomes one event with its own
  cursor, missing fields filled in as the web shop would (ids, reference, deadline, line totals, payment).
- POST orders/<external id>/acknowledge, POST orders/<external id>/status, POST heartbeat: recorded.
Everything is kept in the data folder (state.json, images/, requests.log).

    cloud_api.py [--host 127.0.0.1] [--port 8091] [--data-dir DIR]    serve
    cloud_api.py --envelope ORDER.json                                 print the event for an order file
                                                                       (for the FTPS mailbox's orders/)
"""
import argparse
import base64
import datetime
import hashlib
import hmac
import json
import os
import secrets
import sys
import time
import uuid
from decimal import Decimal, ROUND_HALF_UP
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, unquote, urlsplit

PREFIX = "/api/v1/store-sync/"
CLOCK_SKEW_SECONDS = 300


def canonical(value):
    """The same text as PrinoRia.SyncService.CanonicalJson: compact, keys in UTF-16 ordinal order,
    numbers without trailing zeros, only the escapes JSON needs."""
    if value is None:
        return "null"
    if value is True:
        return "true"
    if value is False:
        return "false"
    if isinstance(value, int):
        return str(value)
    if isinstance(value, float):
        value = Decimal(repr(value))
    if isinstance(value, Decimal):
        if value == 0:
            return "0"
        text = format(value, "f")
        if "." in text:
            text = text.rstrip("0").rstrip(".")
        return text
    if isinstance(value, str):
        return json.dumps(value, ensure_ascii=False)
    if isinstance(value, (list, tuple)):
        return "[" + ",".join(canonical(v) for v in value) + "]"
    if isinstance(value, dict):
        keys = sorted(value, key=lambda k: k.encode("utf-16-be"))
        return "{" + ",".join(json.dumps(k, ensure_ascii=False) + ":" + canonical(value[k]) for k in keys) + "}"
    raise TypeError("cannot write %r as canonical JSON" % (value,))


def sha256_hex(data):
    if isinstance(data, str):
        data = data.encode("utf-8")
    return hashlib.sha256(data).hexdigest()


def utc_now():
    return datetime.datetime.now(datetime.timezone.utc)


def iso(dt):
    return dt.strftime("%Y-%m-%dT%H:%M:%SZ")


def make_event(order, seq, store_id):
    """Turns an order a person wrote into a pending-order event, filling in what the web shop would."""
    payload = dict(order)
    payload.setdefault("external_order_id", str(uuid.uuid4()))
    payload.setdefault("public_reference", "WEB%05d" % seq)
    payload.setdefault("fulfilment_mode", "collection")
    payload.setdefault("collection_expires_at", iso(utc_now() + datetime.timedelta(hours=24)))
    total = 0
    items = []
    for raw in payload.get("items") or []:
        item = dict(raw)
        if "line_total_minor" not in item:
            line = (Decimal(item.get("unit_price_minor", 0)) * Decimal(item.get("qty", 0))).quantize(Decimal(1), ROUND_HALF_UP)
            item["line_total_minor"] = int(line)
        total += int(item["line_total_minor"])
        items.append(item)
    payload["items"] = items
    payment = dict(payload.get("payment") or {})
    payment.setdefault("mode", "pay_on_collection")
    payment.setdefault("status", "payment_due")
    payment.setdefault("currency", "ZAR")
    payment.setdefault("amount_minor", total)
    payload["payment"] = payment
    return {
        "cursor": str(seq),
        "entity_id": payload["external_order_id"],
        "entity_type": "public_order",
        "entity_version": 1,
        "event_id": str(uuid.uuid4()),
        "occurred_at": iso(utc_now()),
        "payload": payload,
        "payload_sha256": sha256_hex(canonical(payload)),
        "store_id": store_id,
    }


class Cloud:
    def __init__(self, data_dir):
        self.data_dir = data_dir
        self.inbox = os.path.join(data_dir, "orders-inbox")
        self.images = os.path.join(data_dir, "images")
        for folder in (data_dir, self.inbox, os.path.join(self.inbox, "taken"), self.images):
            os.makedirs(folder, exist_ok=True)
        self.state_path = os.path.join(data_dir, "state.json")
        self.state = {"catalog": {}, "catalog_event_ids": [], "orders": [], "next_seq": 1,
                      "heartbeats": [], "images": {}}
        if os.path.exists(self.state_path):
            with open(self.state_path, encoding="utf-8") as f:
                self.state.update(json.load(f, parse_float=Decimal))
        self.keys_path = os.path.join(data_dir, "keys.json")

    def keys(self):
        if not os.path.exists(self.keys_path):
            return {}
        with open(self.keys_path, encoding="utf-8") as f:
            return json.load(f)

    def ensure_key(self, key_id, secret, store_id):
        keys = self.keys()
        if key_id or secret or store_id or not keys:
            key_id = key_id or (next(iter(keys)) if keys else "local-store-key")
            entry = keys.get(key_id, {})
            entry["secret"] = secret or entry.get("secret") or secrets.token_hex(24)
            entry["store_id"] = store_id or entry.get("store_id") or str(uuid.uuid4())
            keys[key_id] = entry
            with open(self.keys_path, "w", encoding="utf-8") as f:
                json.dump(keys, f, indent=2)
        return keys

    def save(self):
        tmp = self.state_path + ".tmp"
        with open(tmp, "w", encoding="utf-8") as f:
            f.write(json.dumps(json.loads(canonical(self.state)), indent=2, ensure_ascii=False))
        os.replace(tmp, self.state_path)

    def log(self, line):
        line = iso(utc_now()) + " " + line
        print(line, flush=True)
        with open(os.path.join(self.data_dir, "requests.log"), "a", encoding="utf-8") as f:
            f.write(line + "\n")

    # --- authentication -------------------------------------------------------------------------
    def authenticate(self, method, raw_path, headers, body):
        key_id = headers.get("X-PrinoRia-Key-Id", "")
        store_id = headers.get("X-PrinoRia-Store-Id", "")
        timestamp = headers.get("X-PrinoRia-Timestamp", "")
        signature = headers.get("X-PrinoRia-Signature", "")
        entry = self.keys().get(key_id)
        if not entry:
            return None, "Unknown connection key."
        if store_id.lower() != str(entry.get("store_id", "")).lower():
            return None, "The connection key does not belong to this store."
        try:
            if abs(time.time() - int(timestamp)) > CLOCK_SKEW_SECONDS:
                return None, "Request timestamp is outside the allowed window."
        except ValueError:
            return None, "Request timestamp is missing."
        text = "\n".join([method, raw_path, timestamp, sha256_hex(body)])
        expected = hmac.new(entry["secret"].encode("utf-8"), text.encode("utf-8"), hashlib.sha256).hexdigest()
        if not hmac.compare_digest(expected, signature.lower()):
            return None, "Request signature is invalid."
        return entry["store_id"], None

    # --- catalogue ------------------------------------------------------------------------------
    def catalog_events(self, store_id, body):
        results = []
        for event in body.get("events") or []:
            event_id = str(event.get("event_id", ""))
            result = {"event_id": event_id}
            key = "%s|%s" % (event.get("entity_type", ""), event.get("entity_id", ""))
            held = self.state["catalog"].get(key)
            version = int(event.get("entity_version") or 0)
            if not event_id or not event.get("entity_type") or not event.get("entity_id") or version <= 0:
                result.update(result="rejected", error={"message": "Catalogue event is incomplete."})
            elif str(event.get("store_id", "")).lower() != store_id.lower():
                result.update(result="rejected", error={"message": "Catalogue event names another store."})
            elif sha256_hex(canonical(event.get("payload"))) != str(event.get("payload_sha256", "")).lower():
                result.update(result="rejected", error={"message": "Catalogue payload hash does not match."})
            elif event_id in self.state["catalog_event_ids"] or (held and held["entity_version"] == version):
                result["result"] = "duplicate"
            elif held and held["entity_version"] > version:
                result["result"] = "stale"
            else:
                self.state["catalog"][key] = {"entity_type": event["entity_type"], "entity_id": event["entity_id"],
                                              "entity_version": version, "event_id": event_id,
                                              "payload": event.get("payload"), "received_at": iso(utc_now())}
                self.state["catalog_event_ids"].append(event_id)
                result["result"] = "applied"
            self.log("catalog event %s %s v%s: %s" % (event_id, key, version, result["result"]))
            results.append(result)
        self.save()
        return 200, {"events": results}

    def catalog_image(self, content_sha256, body):
        content_sha256 = content_sha256.lower()
        try:
            data = base64.b64decode(body.get("content_base64") or "", validate=True)
        except ValueError:
            return 400, {"error": {"message": "Image content is not base64."}}
        if not data or sha256_hex(data) != content_sha256:
            return 422, {"error": {"message": "Image content does not match its SHA-256."}}
        extension = {"image/jpeg": ".jpg", "image/png": ".png", "image/webp": ".webp"}.get(body.get("content_type"))
        if not extension:
            return 422, {"error": {"message": "Image type is not supported."}}
        if content_sha256 in self.state["images"]:
            result = "duplicate"
        else:
            with open(os.path.join(self.images, content_sha256 + extension), "wb") as f:
                f.write(data)
            self.state["images"][content_sha256] = {"filename": body.get("filename"), "content_type": body.get("content_type"),
                                                    "bytes": len(data), "received_at": iso(utc_now())}
            self.save()
            result = "applied"
        self.log("catalog image %s (%s, %d bytes): %s" % (content_sha256, body.get("filename"), len(data), result))
        return 200, {"content_sha256": content_sha256, "result": result}

    # --- orders ---------------------------------------------------------------------------------
    def take_dropped_orders(self, store_id):
        """Each new *.json file in orders-inbox/ becomes a queued event and moves to orders-inbox/taken/."""
        for name in sorted(os.listdir(self.inbox)):
            path = os.path.join(self.inbox, name)
            if not name.lower().endswith(".json") or not os.path.isfile(path):
                continue
            try:
                with open(path, encoding="utf-8-sig") as f:
                    order = json.load(f, parse_float=Decimal)
                if not isinstance(order, dict):
                    raise ValueError("an order file must hold one JSON object")
            except ValueError as error:
                self.log("order file %s skipped: %s" % (name, error))
                os.replace(path, path + ".invalid")
                continue
            seq = self.state["next_seq"]
            self.state["next_seq"] = seq + 1
            event = make_event(order, seq, store_id)
            self.state["orders"].append({"seq": seq, "file": name, "event": event, "acknowledgements": [], "statuses": []})
            os.replace(path, os.path.join(self.inbox, "taken", "%05d-%s" % (seq, name)))
            self.log("order file %s queued as event %s (order %s, cursor %d)" % (name, event["event_id"], event["entity_id"], seq))
        self.save()

    def pending_orders(self, store_id, query):
        self.take_dropped_orders(store_id)
        try:
            cursor = int((query.get("cursor") or ["0"])[0] or 0)
            limit = max(1, min(100, int((query.get("limit") or ["50"])[0])))
        except ValueError:
            return 400, {"error": {"message": "cursor and limit must be whole numbers."}}
        events = [o["event"] for o in self.state["orders"] if o["seq"] > cursor and o["event"]["store_id"] == store_id][:limit]
        if events:
            self.log("pending orders after cursor %d: %d sent" % (cursor, len(events)))
        return 200, {"events": events, "next_cursor": events[-1]["cursor"] if events else str(cursor)}

    def find_order(self, store_id, external_id):
        for order in self.state["orders"]:
            if order["event"]["entity_id"].lower() == external_id.lower() and order["event"]["store_id"] == store_id:
                return order
        return None

    def acknowledge(self, store_id, external_id, body):
        order = self.find_order(store_id, external_id)
        if order is None:
            return 404, {"error": {"message": "Unknown order."}}
        if str(body.get("event_id", "")) != order["event"]["event_id"]:
            return 409, {"error": {"message": "Acknowledgement names another event of this order."}}
        if body.get("result") not in ("imported", "rejected"):
            return 422, {"error": {"message": "Acknowledgement result must be imported or rejected."}}
        body = dict(body)
        body["received_at"] = iso(utc_now())
        order["acknowledgements"].append(body)
        self.save()
        self.log("order %s acknowledged: %s%s" % (external_id, body["result"],
                 " as local order %s" % body.get("local_simple_order_no") if body["result"] == "imported" else ": %s" % body.get("reason")))
        return 200, {"result": "recorded"}

    def order_status(self, store_id, external_id, body):
        order = self.find_order(store_id, external_id)
        if order is None:
            return 404, {"error": {"message": "Unknown order."}}
        if not body.get("event_id") or not body.get("status"):
            return 422, {"error": {"message": "Status change needs event_id and status."}}
        seen = [s for s in order["statuses"] if s.get("event_id") == body["event_id"]]
        last = max([int(s.get("status_version") or 0) for s in order["statuses"]] or [0])
        if seen:
            result = "duplicate"
        elif int(body.get("status_version") or 0) <= last:
            result = "stale"
        else:
            body = dict(body)
            body["received_at"] = iso(utc_now())
            order["statuses"].append(body)
            self.save()
            result = "applied"
        self.log("order %s status %s (v%s): %s" % (external_id, body.get("status"), body.get("status_version"), result))
        return 200, {"result": result}

    def heartbeat(self, store_id, body):
        body = dict(body)
        body["received_at"] = iso(utc_now())
        body["store_id"] = store_id
        self.state["heartbeats"] = (self.state["heartbeats"] + [body])[-50:]
        self.save()
        self.log("heartbeat from %s: catalog_pending=%s order_cursor=%s" % (body.get("service_instance_id"), body.get("catalog_pending"), body.get("order_cursor")))
        return 200, {"result": "ok", "server_time": iso(utc_now())}

    # --- routing --------------------------------------------------------------------------------
    def handle(self, method, raw_path, headers, body_bytes):
        parts = urlsplit(raw_path)
        if not parts.path.startswith(PREFIX):
            return 404, {"error": {"message": "Not found."}}
        store_id, problem = self.authenticate(method, raw_path, headers, body_bytes)
        if problem:
            self.log("%s %s refused: %s" % (method, parts.path, problem))
            return 401, {"error": {"message": problem}}
        body = {}
        if body_bytes:
            try:
                body = json.loads(body_bytes.decode("utf-8"), parse_float=Decimal)
            except ValueError:
                return 400, {"error": {"message": "Body is not JSON."}}
            if not isinstance(body, dict):
                return 400, {"error": {"message": "Body must be a JSON object."}}
        route = [unquote(p) for p in parts.path[len(PREFIX):].split("/")]
        if method == "POST" and route == ["catalog", "events"]:
            return self.catalog_events(store_id, body)
        if method == "POST" and len(route) == 3 and route[:2] == ["catalog", "images"]:
            return self.catalog_image(route[2], body)
        if method == "GET" and route == ["orders", "pending"]:
            return self.pending_orders(store_id, parse_qs(parts.query))
        if method == "POST" and len(route) == 3 and route[0] == "orders" and route[2] == "acknowledge":
            return self.acknowledge(store_id, route[1], body)
        if method == "POST" and len(route) == 3 and route[0] == "orders" and route[2] == "status":
            return self.order_status(store_id, route[1], body)
        if method == "POST" and route == ["heartbeat"]:
            return self.heartbeat(store_id, body)
        return 404, {"error": {"message": "Not found."}}


def make_handler(cloud):
    class Handler(BaseHTTPRequestHandler):
        def _serve(self, method):
            length = int(self.headers.get("Content-Length") or 0)
            body = self.rfile.read(length) if length else b""
            try:
                status, answer = cloud.handle(method, self.path, self.headers, body)
            except Exception as error:  # the stand-in answers 500 like a failing server would
                cloud.log("%s %s failed: %s" % (method, self.path, error))
                status, answer = 500, {"error": {"message": "Internal error."}}
            data = canonical(answer).encode("utf-8")
            self.send_response(status)
            self.send_header("Content-Type", "application/json; charset=utf-8")
            self.send_header("Content-Length", str(len(data)))
            self.end_headers()
            self.wfile.write(data)

        def do_GET(self):
            self._serve("GET")

        def do_POST(self):
            self._serve("POST")

        def log_message(self, fmt, *args):
            pass

    return Handler


def main(argv=None):
    p = argparse.ArgumentParser(description="Stand-in for the online-ordering cloud API")
    p.add_argument("--host", default="127.0.0.1")
    p.add_argument("--port", type=int, default=8091)
    p.add_argument("--data-dir", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "..", ".run", "online-ordering-cloud"))
    p.add_argument("--key-id", help="connection key id to accept (kept in keys.json)")
    p.add_argument("--secret", help="its secret, at least 32 characters")
    p.add_argument("--store-id", help="the store external id (UUID) the key belongs to")
    p.add_argument("--envelope", metavar="ORDER_JSON", help="print the pending-order event for an order file and exit")
    args = p.parse_args(argv)
    cloud = Cloud(os.path.abspath(args.data_dir))
    keys = cloud.ensure_key(args.key_id, args.secret, args.store_id)
    if args.envelope:
        with open(args.envelope, encoding="utf-8-sig") as f:
            order = json.load(f, parse_float=Decimal)
        store_id = args.store_id or next(iter(keys.values()))["store_id"]
        event = make_event(order, int(time.time()), store_id)
        del event["cursor"]
        print(canonical(event))
        return 0
    for key_id, entry in keys.items():
        print("online-ordering cloud stand-in: key id %s, secret %s, store external id %s"
              % (key_id, entry["secret"], entry["store_id"]), flush=True)
    server = HTTPServer((args.host, args.port), make_handler(cloud))
    print("online-ordering cloud stand-in listening on http://%s:%d (data in %s)" % (args.host, args.port, cloud.data_dir), flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    return 0


if __name__ == "__main__":
    sys.exit(main())
