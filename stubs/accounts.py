#!/usr/bin/env python3
# Stand-in for the account service (a sign-in service, not rebuilt): POST /api/login
# {username, password} and POST /api/refresh {refresh}. Success answers {token, refreshToken}, the
# token JWT-shaped with "name" and "ap" in its payload; a refusal answers 401 {"error": ...}.
#   accounts.py HOST PORT NAME:PASSWORD:AP [...]     (AP 1 = holds an access pass)
import base64, hashlib, hmac, json, os, secrets, sys, threading, time
from stubhttp import serve

accounts = {}
for spec in sys.argv[3:]:
    name, password, ap = spec.split(":")
    accounts[name.lower()] = (name, password, int(ap))
refresh_tokens = {}
lock = threading.Lock()
key = os.urandom(32)

def b64(data):
    return base64.urlsafe_b64encode(data).rstrip(b"=").decode()

def issue(account):
    name, _, ap = account
    head = b64(json.dumps({"alg": "HS256", "typ": "JWT"}).encode())
    body = b64(json.dumps({"name": name, "ap": ap, "exp": int(time.time()) + 900}).encode())
    signature = b64(hmac.new(key, f"{head}.{body}".encode(), hashlib.sha256).digest())
    refresh = secrets.token_urlsafe(24)
    with lock:
        refresh_tokens[refresh] = account
    return 200, {"token": f"{head}.{body}.{signature}", "refreshToken": refresh}

def login(body, _):
    account = accounts.get(str(body.get("username", "")).lower())
    if account is None or account[1] != body.get("password"):
        return 401, {"error": "That account name and password do not match."}
    return issue(account)

def refresh(body, _):
    with lock:
        account = refresh_tokens.pop(str(body.get("refresh")), None)
    if account is None:
        return 401, {"error": "That sign-in has expired. Sign in again."}
    return issue(account)

serve("accounts", sys.argv[1], int(sys.argv[2]), {("POST", "/api/login"): login, ("POST", "/api/refresh"): refresh})
