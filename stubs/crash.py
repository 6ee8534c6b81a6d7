#!/usr/bin/env python3
# Stand-in for the crash-report endpoint: takes CrashReporter's JSON posts and appends each, one
# JSON object a line, to OUT_FILE, where it can be read.
#   crash.py HOST PORT OUT_FILE
import json, sys, threading
from stubhttp import serve

lock = threading.Lock()

def report(body, sender):
    with lock, open(sys.argv[3], "a") as out:
        out.write(json.dumps(body) + "\n")
    return 200, {"received": True}

serve("crash", sys.argv[1], int(sys.argv[2]), {("POST", "/api/crash-report"): report})
