#!/usr/bin/env bash
# Starts the launcher with everything it needs from stubs/ (run as root): builds it, brings up the
# test network with the online stand-ins (testnet.sh), and runs the launcher under Mono inside it,
# on Xvfb when there is no display, as the ordinary user "velte" (initdb refuses root).
#   start.sh [FOLDER]   (default ./run)
# A fresh FOLDER gets the built exe as a download would leave it, and its first start shows the
# install dialog. The suggested install folder already has postgres/bin pointing at Debian's
# PostgreSQL, the stand-in for the bundled database. Once installed, the same command puts this
# build in the installed copy and starts that again.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
folder=$(realpath -m "${1:-$here/../run}")
exe="0GNA Server Launcher.exe"
installed="$folder/Zero G Nova Adventure Server"

dotnet build -c Release "$here/../src" -v q -nologo
# A running test network is kept, so the join-code service still knows this server after a relaunch.
[ -n "$(ip netns pids vd-net 2>/dev/null)" ] || "$here/testnet.sh" up
id velte >/dev/null 2>&1 || useradd -m velte
# Debian's PostgreSQL keeps its socket lock in /var/run/postgresql, which its group may write.
usermod -aG postgres velte

mkdir -p "$installed/postgres"
ln -sfn /usr/lib/postgresql/15/bin "$installed/postgres/bin"
if [ -d "$installed/data" ]; then
    # The installed copy takes this build, as an update of the launcher would.
    cp "$here/../src/bin/Release/net48/$exe" "$installed/"
    cd "$installed"
else
    cp "$here/../src/bin/Release/net48/$exe" "$folder/"
    cd "$folder"
fi
chown -R velte "$folder"

if [ -z "${DISPLAY:-}" ]; then
    export DISPLAY=:77
    if ! kill -0 "$(tr -d ' ' 2>/dev/null < /tmp/.X77-lock)" 2>/dev/null; then
        ip netns exec vd-lan Xvfb :77 -screen 0 1280x900x24 -nolisten tcp > /tmp/velte-testnet/xvfb.log 2>&1 &
        for _ in $(seq 100); do [ -S /tmp/.X11-unix/X77 ] && kill -0 "$(tr -d ' ' 2>/dev/null < /tmp/.X77-lock)" 2>/dev/null && break; sleep 0.1; done
    fi
fi
echo "starting the launcher in $PWD (display $DISPLAY)"
exec ip netns exec vd-lan runuser -u velte -- bash -c 'source /tmp/velte-testnet/env && export MONO_ENV_OPTIONS= DISPLAY='"$DISPLAY"' && exec mono "'"$exe"'"'
