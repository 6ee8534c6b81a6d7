#!/usr/bin/env python3
# Stand-in for the join-code service. It keeps registrations and issues join codes, answers the
# UDP endpoint probes on two ports ("probe" -> "ip:port" it saw), takes the game server's
# announcement of its game socket ("announce ID SECRET"), tries a TCP connect back to the gateway
# port, and keeps the public server list: GET /api/list, and LIST_FILE rewritten on each change.
#   rendezvous.py HOST HTTP_PORT UDP_PORT_1 UDP_PORT_2 LIST_FILE
import json, random, secrets, socket, string, sys, threading
from stubhttp import serve

host, http_port, udp_ports, list_file = sys.argv[1], int(sys.argv[2]), [int(sys.argv[3]), int(sys.argv[4])], sys.argv[5]
servers = {}
lock = threading.Lock()

def new_code():
    pick = lambda chars, n: "".join(random.choice(chars) for _ in range(n))
    return f"{pick(string.ascii_uppercase, 4)}-{pick(string.ascii_uppercase + string.digits, 2)}-{pick(string.ascii_uppercase + string.digits, 2)}"

def connect_back(address, port):
    try:
        socket.create_connection((address, port), timeout=3).close()
        return True
    except OSError:
        return False

def view(entry):
    return {k: entry[k] for k in ("serverId", "secret", "joinCode", "publicAddress", "directReachable",
                                  "method", "udpPorts", "detail", "gameSocketBound", "joinable")}

def assess(entry, address):
    entry["publicAddress"] = address
    entry["directReachable"] = connect_back(address, entry["gatewayPort"])
    entry["method"] = "Direct" if entry["directReachable"] else "HolePunch" if entry["punchable"] else "Unreachable"
    entry["joinable"] = entry["gameSocketBound"] and entry["method"] != "Unreachable"
    entry["detail"] = (f"Seen from {address}; the gateway port {entry['gatewayPort']} "
                       + ("answered from outside." if entry["directReachable"] else "did not answer from outside."))

def find(body):
    entry = servers.get(str(body.get("serverId")))
    return entry if entry and entry["secret"] == body.get("secret") else None

def save_list():
    listed = [{"name": e["name"], "tags": e["tags"], "joinCode": e["joinCode"], "joinable": e["joinable"]}
              for e in servers.values() if e["published"]]
    with open(list_file, "w") as out:
        json.dump(listed, out, indent=2)
    return listed

def register(body, address):
    entry = {"serverId": secrets.token_hex(8), "secret": secrets.token_hex(16), "joinCode": new_code(),
             "name": body.get("name", ""), "gatewayPort": int(body.get("gatewayPort", 0)),
             "gamePort": int(body.get("gamePort", 0)), "punchable": bool(body.get("punchable")),
             "udpPorts": udp_ports, "gameSocketBound": False, "published": False, "tags": []}
    assess(entry, address)
    with lock:
        servers[entry["serverId"]] = entry
    return 200, view(entry)

def resume(body, address):
    with lock:
        entry = find(body)
    if entry is None:
        return 404, {"error": "This server is not registered any more."}
    assess(entry, address)
    return 200, view(entry)

def heartbeat(body, _):
    with lock:
        entry = find(body)
        if entry is None:
            return 404, {"error": "Unknown server."}
        entry["joinable"] = entry["gameSocketBound"] and entry["method"] != "Unreachable"
        return 200, view(entry)

def unregister(body, _):
    with lock:
        entry = find(body)
        if entry is not None:
            del servers[entry["serverId"]]
            save_list()
    return 200, {}

def listing(body, _):
    with lock:
        entry = find(body)
        if entry is None:
            return 404, {"error": "Unknown server."}
        entry.update(published=bool(body.get("published")), name=body.get("name", ""), tags=list(body.get("tags") or []))
        save_list()
    return 200, view(entry)

def public_list(_, __):
    with lock:
        return 200, save_list()

def udp(port):
    sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    sock.bind((host, port))
    while True:
        data, sender = sock.recvfrom(2048)
        words = data.decode(errors="replace").split()
        if words == ["probe"]:
            sock.sendto(f"{sender[0]}:{sender[1]}".encode(), sender)
        elif len(words) == 3 and words[0] == "announce":
            with lock:
                entry = find({"serverId": words[1], "secret": words[2]})
                if entry is not None:
                    entry["gameSocketBound"] = True
                    entry["gameEndpoint"] = f"{sender[0]}:{sender[1]}"
            sock.sendto(b"ok" if entry else b"unknown server", sender)

for p in udp_ports:
    threading.Thread(target=udp, args=(p,), daemon=True).start()
save_list()
serve("rendezvous", host, http_port, {
    ("POST", "/api/register"): register, ("POST", "/api/resume"): resume,
    ("POST", "/api/heartbeat"): heartbeat, ("POST", "/api/unregister"): unregister,
    ("POST", "/api/listing"): listing, ("GET", "/api/list"): public_list})
