#!/usr/bin/env python3
# Stand-in for the home router (a device, not rebuilt). It answers NAT-PMP (external address, map,
# unmap) on LAN_IP:5351 and UPnP IGD: the SSDP search, a device description, and the SOAP actions
# AddPortMapping, GetExternalIPAddress, GetSpecificPortMappingEntry and DeletePortMapping. It keeps
# a mapping table, rewritten to TABLE_FILE on each change; with --nft it also forwards each mapped
# TCP port through the nftables map "ip vdnat forwards" that stubs/testnet.sh sets up. While the file
# named by --upnp-off-file exists, it does not answer UPnP searches.
#   router.py LAN_IP WAN_IP TABLE_FILE [--nft] [--upnp-off-file PATH]
import json, os, re, socket, struct, subprocess, sys, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

lan, wan, table_file = sys.argv[1], sys.argv[2], sys.argv[3]
use_nft = "--nft" in sys.argv
upnp_off = sys.argv[sys.argv.index("--upnp-off-file") + 1] if "--upnp-off-file" in sys.argv else None
started = time.time()
mappings = {}   # (protocol, external port) -> {"client", "internalPort", "description", "via"}
lock = threading.Lock()
SERVICE = "urn:schemas-upnp-org:service:WANIPConnection:1"

def say(text):
    print("[router] " + text, flush=True)

def save():
    rows = [dict(protocol=p, externalPort=e, **m) for (p, e), m in sorted(mappings.items())]
    with open(table_file, "w") as out:
        json.dump(rows, out, indent=2)

def nft(verb, protocol, port, client=None):
    if use_nft and protocol == "TCP":
        element = f"{{ {port} : {client} }}" if client else f"{{ {port} }}"
        subprocess.run(["nft", verb, "element", "ip", "vdnat", "forwards", element], check=False)

def add(protocol, port, client, internal, description, via):
    with lock:
        old = mappings.get((protocol, port))
        if old and old["client"] != client:
            return False
        if old:
            nft("delete", protocol, port)
        mappings[(protocol, port)] = {"client": client, "internalPort": internal, "description": description, "via": via}
        nft("add", protocol, port, client)
        save()
    say(f"{via}: forwarding {protocol} {port} to {client}:{internal}")
    return True

def delete(protocol, port):
    with lock:
        if mappings.pop((protocol, port), None) is None:
            return False
        nft("delete", protocol, port)
        save()
    say(f"no longer forwarding {protocol} {port}")
    return True

def natpmp():
    sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    sock.bind((lan, 5351))
    while True:
        data, sender = sock.recvfrom(64)
        if len(data) < 2 or data[0] != 0:
            continue
        op, epoch = data[1], int(time.time() - started)
        if op == 0:
            sock.sendto(struct.pack("!BBHI4s", 0, 128, 0, epoch, socket.inet_aton(wan)), sender)
        elif op in (1, 2) and len(data) >= 12:
            internal, external, lifetime = struct.unpack("!HHI", data[4:12])
            protocol = "UDP" if op == 1 else "TCP"
            if lifetime == 0:
                delete(protocol, internal)
                result, external = 0, 0
            else:
                external = external or internal
                result = 0 if add(protocol, external, sender[0], internal, "NAT-PMP", "NAT-PMP") else 3
            sock.sendto(struct.pack("!BBHIHHI", 0, 128 + op, result, epoch, internal, external, lifetime), sender)

def ssdp():
    sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    sock.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    sock.bind(("", 1900))
    sock.setsockopt(socket.IPPROTO_IP, socket.IP_ADD_MEMBERSHIP, socket.inet_aton("239.255.255.250") + socket.inet_aton(lan))
    while True:
        data, sender = sock.recvfrom(2048)
        text = data.decode(errors="replace")
        if not text.startswith("M-SEARCH") or (upnp_off and os.path.exists(upnp_off)):
            continue
        if "InternetGatewayDevice" not in text and "ssdp:all" not in text:
            continue
        sock.sendto((f"HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=120\r\nST: urn:schemas-upnp-org:device:InternetGatewayDevice:1\r\n"
                     f"USN: uuid:router-stand-in::urn:schemas-upnp-org:device:InternetGatewayDevice:1\r\n"
                     f"LOCATION: http://{lan}:5000/rootDesc.xml\r\nSERVER: router-stand-in UPnP/1.1\r\n\r\n").encode(), sender)

DESCRIPTION = f"""<?xml version="1.0"?>
<root xmlns="urn:schemas-upnp-org:device-1-0"><device>
<deviceType>urn:schemas-upnp-org:device:InternetGatewayDevice:1</deviceType><friendlyName>Router stand-in</friendlyName>
<deviceList><device><deviceType>urn:schemas-upnp-org:device:WANDevice:1</deviceType>
<deviceList><device><deviceType>urn:schemas-upnp-org:device:WANConnectionDevice:1</deviceType>
<serviceList><service><serviceType>{SERVICE}</serviceType><serviceId>urn:upnp-org:serviceId:WANIPConn1</serviceId>
<controlURL>/ctl/IPConn</controlURL><SCPDURL>/WANIPCn.xml</SCPDURL></service></serviceList>
</device></deviceList></device></deviceList></device></root>"""

class Upnp(BaseHTTPRequestHandler):
    def send(self, status, body, content_type="text/xml"):
        data = body.encode()
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        self.send(200, DESCRIPTION) if self.path == "/rootDesc.xml" else self.send(404, "")

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0)).decode(errors="replace")
        action = (self.headers.get("SOAPAction") or "").strip('"').split("#")[-1]
        arg = lambda name: (re.search(f"<{name}>(.*?)</{name}>", body, re.S) or [None, ""])[1].strip()
        protocol, port = arg("NewProtocol").upper(), int(arg("NewExternalPort") or 0)
        values, fault = {}, None
        if action == "GetExternalIPAddress":
            values = {"NewExternalIPAddress": wan}
        elif action == "AddPortMapping":
            if not add(protocol, port, arg("NewInternalClient"), int(arg("NewInternalPort") or port), arg("NewPortMappingDescription"), "UPnP"):
                fault = (718, "ConflictInMappingEntry")
        elif action == "GetSpecificPortMappingEntry":
            entry = mappings.get((protocol, port))
            if entry is None:
                fault = (714, "NoSuchEntryInArray")
            else:
                values = {"NewInternalPort": entry["internalPort"], "NewInternalClient": entry["client"], "NewEnabled": 1,
                          "NewPortMappingDescription": entry["description"], "NewLeaseDuration": 0}
        elif action == "DeletePortMapping":
            if not delete(protocol, port):
                fault = (714, "NoSuchEntryInArray")
        else:
            fault = (401, "Invalid Action")
        envelope = '<?xml version="1.0"?><s:Envelope xmlns:s="http://schemas.xmlsoap.org/soap/envelope/"><s:Body>{}</s:Body></s:Envelope>'
        if fault:
            return self.send(500, envelope.format(
                f'<s:Fault><faultcode>s:Client</faultcode><faultstring>UPnPError</faultstring><detail><UPnPError xmlns="urn:schemas-upnp-org:control-1-0">'
                f"<errorCode>{fault[0]}</errorCode><errorDescription>{fault[1]}</errorDescription></UPnPError></detail></s:Fault>"))
        inner = "".join(f"<{k}>{v}</{k}>" for k, v in values.items())
        self.send(200, envelope.format(f'<u:{action}Response xmlns:u="{SERVICE}">{inner}</u:{action}Response>'))

    def log_message(self, fmt, *args):
        pass

save()
threading.Thread(target=natpmp, daemon=True).start()
threading.Thread(target=ssdp, daemon=True).start()
say(f"LAN {lan}, internet {wan}")
ThreadingHTTPServer((lan, 5000), Upnp).serve_forever()
