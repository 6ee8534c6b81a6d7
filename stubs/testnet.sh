#!/usr/bin/env bash
# The test network for hosting, made of network namespaces this script creates (run as root):
#   vd-lan    10.77.0.2/24, default gateway 10.77.0.1: where the launcher (and the tests) run
#   vd-router 10.77.0.1 on the LAN, 203.0.113.1 outside: router.py, masquerading to the internet side
#   vd-net    203.0.113.10: the "internet", where the online stand-ins listen -
#             update channel :8000, accounts.py :8001, crash.py :8002, rendezvous.py :8003 (UDP 25010, 25011)
# Nothing here has a route off this machine.
#   testnet.sh up [RUN_DIR]    create it, publish the update channel, start the stand-ins
#   testnet.sh down [RUN_DIR]  stop them and remove the namespaces
# RUN_DIR (default /tmp/velte-testnet) receives logs, the router's mapping table (mappings.json), the
# public server list (public-list.json), crash reports (crash-reports.jsonl) and env, the variables
# that point the launcher at the stand-ins.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
run=${2:-/tmp/velte-testnet}

down() {
    for ns in vd-lan vd-router vd-net; do
        for pid in $(ip netns pids "$ns" 2>/dev/null); do kill "$pid" 2>/dev/null || true; done
    done
    sleep 0.5
    for ns in vd-lan vd-router vd-net; do ip netns del "$ns" 2>/dev/null || true; done
}

up() {
    down
    mkdir -p "$run"
    chmod 1777 "$run"
    rm -f "$run/crash-reports.jsonl" "$run/upnp-off"
    ip netns add vd-lan; ip netns add vd-router; ip netns add vd-net
    ip link add lan0 netns vd-lan type veth peer name rlan netns vd-router
    ip link add rwan netns vd-router type veth peer name net0 netns vd-net
    ip -n vd-lan addr add 10.77.0.2/24 dev lan0
    ip -n vd-router addr add 10.77.0.1/24 dev rlan
    ip -n vd-router addr add 203.0.113.1/24 dev rwan
    ip -n vd-net addr add 203.0.113.10/24 dev net0
    for pair in vd-lan:lan0 vd-router:rlan vd-router:rwan vd-net:net0; do
        ip -n "${pair%%:*}" link set "${pair#*:}" up
    done
    for ns in vd-lan vd-router vd-net; do ip -n "$ns" link set lo up; done
    ip -n vd-lan route add default via 10.77.0.1
    ip netns exec vd-router sysctl -qw net.ipv4.ip_forward=1
    ip netns exec vd-router nft -f - <<'NFT'
table ip vdnat {
    map forwards { type inet_service : ipv4_addr; }
    chain prerouting { type nat hook prerouting priority dstnat; iifname "rwan" dnat to tcp dport map @forwards; }
    chain postrouting { type nat hook postrouting priority srcnat; oifname "rwan" masquerade; }
}
NFT

    python3 "$here/publish.py" "$run/channel" > "$run/publish.log"
    start() { local ns=$1 name=$2; shift 2; ip netns exec "$ns" "$@" > "$run/$name.log" 2>&1 & }
    start vd-router router python3 -u "$here/router.py" 10.77.0.1 203.0.113.1 "$run/mappings.json" --nft --upnp-off-file "$run/upnp-off"
    start vd-net updates python3 -u -m http.server --bind 203.0.113.10 --directory "$run/channel" 8000
    start vd-net accounts python3 -u "$here/accounts.py" 203.0.113.10 8001 host:host-pass:1 guest:guest-pass:0
    start vd-net crash python3 -u "$here/crash.py" 203.0.113.10 8002 "$run/crash-reports.jsonl"
    start vd-net rendezvous python3 -u "$here/rendezvous.py" 203.0.113.10 8003 25010 25011 "$run/public-list.json"
    cat > "$run/env" <<ENV
export ZEROG_UPDATE_URL=http://203.0.113.10:8000
export ZEROG_ACCOUNTS_URL=http://203.0.113.10:8001
export ZEROG_CRASH_URL=http://203.0.113.10:8002/api/crash-report
export ZEROG_RENDEZVOUS_URL=http://203.0.113.10:8003
export VD_RUN=$run
ENV
    for port in 8000 8001 8002 8003; do
        for _ in $(seq 50); do
            ip netns exec vd-lan bash -c "exec 3<>/dev/tcp/203.0.113.10/$port" 2>/dev/null && break
            sleep 0.1
        done
    done
    echo "test network up; stand-ins logging to $run"
}

"${1:-up}"
