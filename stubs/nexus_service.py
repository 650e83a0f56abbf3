#!/usr/bin/env python3
"""Stand-in for the Nexus service, for trying and testing Nexus Connector on this machine.

Keeps everything in memory and listens on 127.0.0.1 at the port given; with a file given too, its state
is saved there after each request and read back at start, so a restart keeps pairings:
    python3 stubs/nexus_service.py PORT [STATE.json]

Connector routes, under /api/connector/v1/ (all but activate need "Authorization: Bearer <token>"):
  POST activate                 ActivationRequest -> ActivationResponse (codes valid once, 15 minutes)
  POST heartbeat                HeartbeatRequest -> HeartbeatResponse (store status, counts, pos_assignment)
  GET  orders/pending           orders not yet acknowledged
  POST orders/<ulid>/ack        POST orders/<ulid>/ready
  GET  print-jobs/pending       jobs not yet printed (an order's ticket, or a cancellation's)
  POST print-jobs/<ulid>/result PrintResultRequest -> PrintResultResponse
  POST printers, catalog, discovery, errors    kept as sent
  POST token/rotate             a new token; the old one stops working
Admin routes, under /admin/ (for a person or a test):
  POST codes {"store": name}                         -> {"code": ...}
  POST orders {"lines": [{"name", "quantity", "unit_price_cents", "note"}], "note", "printer_name", "copies", "store"}
                                                     for the store named, else the latest paired one
  POST orders/<ulid>/cancel                          a cancellation print job
  POST store {"open": true|false, "reasons": [...]}
  POST assignment {PosAssignment fields but version}  for the latest installation, version counted
  GET  state                                         what the connector sent, and the service's own state
"""
import json, os, random, secrets, string, sys, threading, time
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

lock = threading.Lock()
state = {"codes": {}, "installations": {}, "tokens": {}, "orders": {}, "print_jobs": {}, "store": {"open": True, "reasons": []},
         "printers": None, "catalog": None, "discovery": [], "errors": [], "ready": [], "print_results": []}


def now():
    return datetime.now(timezone.utc).isoformat()


def ulid():
    alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ"
    stamp, text = int(time.time() * 1000), ""
    for _ in range(10):
        stamp, digit = divmod(stamp, 32)
        text = alphabet[digit] + text
    return text + "".join(random.choice(alphabet) for _ in range(16))


class Failure(Exception):
    def __init__(self, status, code, message):
        super().__init__(message)
        self.status, self.code = status, code


def activate(body, _):
    entry = state["codes"].pop(body.get("code", ""), None)
    if entry is None:
        raise Failure(422, "invalid_code", "Code d'activation inconnu ou déjà utilisé.")
    if time.time() > entry["expires"]:
        raise Failure(422, "expired_code", "Code d'activation expiré : générez-en un nouveau dans le portail.")
    token = secrets.token_hex(24)
    installation = {"ulid": ulid(), "uuid": body.get("installation_uuid"), "machine": body.get("machine_name"),
                    "version": body.get("connector_version"), "store": entry["store"], "assignment": None, "heartbeats": []}
    state["installations"][installation["ulid"]] = installation
    state["tokens"][token] = installation["ulid"]
    return {"installation": {"ulid": installation["ulid"], "store": {"ulid": entry["store_ulid"], "name": entry["store"]}},
            "token": token, "config": {"heartbeat_interval_s": 10, "poll_interval_s": 5, "channel": "stable"}}


def pending_jobs(installation):
    return [j for j in state["print_jobs"].values() if j["status"] == "pending" and j["store"] == installation["store"]]


def heartbeat(body, installation):
    installation["heartbeats"] = (installation["heartbeats"] + [body])[-20:]
    store = state["store"]
    return {"server_time": now(), "pending_orders": len(new_orders(installation)),
            "pending_print_jobs": len(pending_jobs(installation)), "pos_assignment": installation["assignment"],
            "store_status": {"can_order_now": store["open"], "display_state": "Ouvert" if store["open"] else "Fermé",
                             "reasons": store["reasons"]}}


def print_result(body, job_ulid):
    job = state["print_jobs"].get(job_ulid) or fail_missing()
    state["print_results"].append(dict(body, print_job_ulid=job_ulid))
    order = state["orders"][job["order"]["ulid"]]
    if body.get("status") == "printed":
        job["status"] = "printed"
        if order["status"] != "cancelled":
            order["status"] = "printed"
    elif not body.get("retrying"):
        job["status"] = "failed"
    return {"print_job_status": job["status"], "order_status": order["status"],
            "action": "retry" if job["status"] == "pending" else "none"}


def new_orders(installation):
    return [without(o, "status", "store") for o in state["orders"].values() if o["status"] == "new" and o["store"] == installation["store"]]


def without(item, *keys):
    return {k: v for k, v in item.items() if k not in keys}


def fail_missing():
    raise Failure(404, "not_found", "Élément inconnu.")


def place_order(body):
    lines = body.get("lines") or [{"name": "Article", "quantity": 1, "unit_price_cents": 50000}]
    number = str(101 + len(state["orders"]))
    order = {"ulid": ulid(), "number": number, "created_at": now(), "note": body.get("note"), "lines": lines,
             "total_cents": sum(l["quantity"] * l["unit_price_cents"] for l in lines)}
    store = body.get("store") or list(state["installations"].values())[-1]["store"]
    state["orders"][order["ulid"]] = dict(order, status="new", store=store)
    add_job("order", order, dict(body, store=store))
    return order


def add_job(kind, order, body):
    job = {"ulid": ulid(), "kind": kind, "printer_name": body.get("printer_name") or "", "copies": body.get("copies", 1),
           "order": order, "status": "pending", "store": body["store"]}
    state["print_jobs"][job["ulid"]] = job
    return job


def cancel_order(order_ulid):
    order = state["orders"].get(order_ulid) or fail_missing()
    order["status"] = "cancelled"
    return add_job("cancellation", without(order, "status", "store"), order)


def assign(body):
    installation = list(state["installations"].values())[-1]
    version = (installation["assignment"] or {}).get("version", 0) + 1
    installation["assignment"] = dict(body, version=version)
    return installation["assignment"]


def issue_code(body):
    code = "NX-" + "-".join("".join(random.choice(string.ascii_uppercase + string.digits) for _ in range(4)) for _ in range(2))
    state["codes"][code] = {"store": body.get("store") or "Magasin d'essai", "store_ulid": ulid(), "expires": time.time() + 900}
    return {"code": code}


def keep(key, many=False):
    def handler(body, _):
        state[key] = state[key] + [body] if many else body
        return {"ok": True}
    return handler


def rotate(_, installation):
    for token, owner in list(state["tokens"].items()):
        if owner == installation["ulid"]:
            del state["tokens"][token]
    token = secrets.token_hex(24)
    state["tokens"][token] = installation["ulid"]
    return {"token": token}


def order_status(status):
    def handler(_, order_ulid):
        order = state["orders"].get(order_ulid) or fail_missing()
        order["status"] = status if order["status"] != "cancelled" else "cancelled"
        if status == "ready":
            state["ready"].append(order_ulid)
        return {"ok": True}
    return handler


CONNECTOR = {
    ("POST", "heartbeat"): heartbeat,
    ("GET", "orders/pending"): lambda b, i: {"orders": new_orders(i)},
    ("GET", "print-jobs/pending"): lambda b, i: {"print_jobs": [without(j, "status", "store") for j in pending_jobs(i)]},
    ("POST", "printers"): keep("printers"),
    ("POST", "catalog"): keep("catalog"),
    ("POST", "discovery"): keep("discovery", True),
    ("POST", "errors"): keep("errors", True),
    ("POST", "token/rotate"): rotate,
}
CONNECTOR_ITEMS = {("POST", "orders", "ack"): order_status("acknowledged"), ("POST", "orders", "ready"): order_status("ready"),
                   ("POST", "print-jobs", "result"): print_result}
ADMIN = {
    ("POST", "codes"): issue_code,
    ("POST", "orders"): place_order,
    ("POST", "store"): lambda b: state["store"].update(open=bool(b.get("open", True)), reasons=b.get("reasons", [])) or state["store"],
    ("POST", "assignment"): assign,
    ("GET", "state"): lambda b: state,
}


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        self.handle_request("GET")

    def do_POST(self):
        self.handle_request("POST")

    def handle_request(self, method):
        length = int(self.headers.get("Content-Length") or 0)
        try:
            body = json.loads(self.rfile.read(length) or b"{}")
            with lock:
                status, reply = 200, self.route(method, self.path.split("?")[0].strip("/"), body)
                if len(sys.argv) > 2:
                    with open(sys.argv[2], "w") as file:
                        json.dump(state, file)
        except Failure as failure:
            status, reply = failure.status, {"error": {"code": failure.code, "message": str(failure)}}
        except (ValueError, KeyError, TypeError) as error:
            status, reply = 400, {"error": {"code": "bad_request", "message": f"Requête invalide : {error}"}}
        data = json.dumps(reply, ensure_ascii=False).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def route(self, method, path, body):
        if path.startswith("admin/"):
            path = path[len("admin/"):]
            if method == "POST" and path.startswith("orders/") and path.endswith("/cancel"):
                return cancel_order(path.split("/")[1])
            return (ADMIN.get((method, path)) or fail_missing)(body)
        if not path.startswith("api/connector/v1/"):
            fail_missing()
        path = path[len("api/connector/v1/"):]
        if (method, path) == ("POST", "activate"):
            return activate(body, None)
        token = self.headers.get("Authorization", "").removeprefix("Bearer ")
        if token not in state["tokens"]:
            raise Failure(401, "unauthorized", "Ce PC n'est plus associé à un magasin : associez-le de nouveau.")
        installation = state["installations"][state["tokens"][token]]
        parts = path.split("/")
        if len(parts) == 3 and (method, parts[0], parts[2]) in CONNECTOR_ITEMS:
            return CONNECTOR_ITEMS[(method, parts[0], parts[2])](body, parts[1])
        return (CONNECTOR.get((method, path)) or (lambda b, i: fail_missing()))(body, installation)

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    if len(sys.argv) > 2 and os.path.exists(sys.argv[2]):
        with open(sys.argv[2]) as saved:
            state.update(json.load(saved))
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    print(f"Nexus service stand-in on http://127.0.0.1:{server.server_port}", flush=True)
    server.serve_forever()
