#!/usr/bin/env python3
# Stand-in update channel, publishing side: lays out what ServerUpdater reads -
#   <out>/<channel>/manifest.json, manifest.sig, files/<name>  and  <out>/sql/<name>
# from the stand-in server package (stubs/package) and the main code's schema.sql and seed.sql,
# and signs the manifest (RSA PKCS#1 v1.5, SHA-256, base64) with the key matching EmbeddedUpdateKey.
# jwt-public.pem, the package's general public key that the launcher also checks updates with, is
# the public half of that same key. Any plain HTTP server can then serve <out>; ZEROG_UPDATE_URL points the launcher at it.
#   publish.py OUT [--version V] [--channel server-linux]
import argparse, base64, hashlib, json, os, shutil, subprocess

here = os.path.dirname(os.path.abspath(__file__))
src = os.path.join(here, "..", "src")
FILES = {
    "server/VelteDor.Server": os.path.join(here, "package", "server", "VelteDor.Server"),
    "gateway/VelteDor.Gateway": os.path.join(here, "package", "gateway", "VelteDor.Gateway"),
    "schema.sql": os.path.join(src, "schema.sql"),
    "seed.sql": os.path.join(src, "seed.sql"),
}
SCRIPTS = {"0001_item_rarity.sql": "2026.11.20", "0002_server_notices.sql": "2026.12.10"}

def entry(name, path, published_in=None):
    data = open(path, "rb").read()
    item = {"name": name, "hash": hashlib.sha256(data).hexdigest(), "size": len(data)}
    if published_in:
        item["publishedIn"] = published_in
    return item

def main():
    args = argparse.ArgumentParser()
    args.add_argument("out")
    args.add_argument("--version", default="2026.12.13")
    args.add_argument("--channel", default="server-linux")
    a = args.parse_args()
    channel = os.path.join(a.out, a.channel)
    key = os.path.join(here, "update-private.pem")
    os.makedirs(channel, exist_ok=True)
    FILES["jwt-public.pem"] = os.path.join(channel, "jwt-public.pem")
    subprocess.run(["openssl", "rsa", "-in", key, "-pubout", "-out", FILES["jwt-public.pem"]], capture_output=True, check=True)
    for name, path in FILES.items():
        os.makedirs(os.path.dirname(os.path.join(channel, "files", name)), exist_ok=True)
        shutil.copyfile(path, os.path.join(channel, "files", name))
    os.makedirs(os.path.join(a.out, "sql"), exist_ok=True)
    scripts = []
    for name, release in SCRIPTS.items():
        path = os.path.join(here, "package", "sql", name)
        shutil.copyfile(path, os.path.join(a.out, "sql", name))
        scripts.append(entry(name, path, release))
    manifest = json.dumps({"version": a.version, "channel": a.channel,
                           "files": [entry(n, p) for n, p in FILES.items()],
                           "sqlScripts": scripts}, indent=2).encode()
    open(os.path.join(channel, "manifest.json"), "wb").write(manifest)
    signature = subprocess.run(["openssl", "dgst", "-sha256", "-sign", key],
                               input=manifest, capture_output=True, check=True).stdout
    open(os.path.join(channel, "manifest.sig"), "w").write(base64.b64encode(signature).decode() + "\n")
    print(f"published {a.version} ({a.channel}) to {a.out}")

main()
