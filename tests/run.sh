#!/usr/bin/env bash
# The project's test command (run as root): builds the launcher and its tests, brings up the test
# network with the online stand-ins (stubs/testnet.sh), and runs every test inside it, on the LAN
# side, as the ordinary user velte (initdb refuses root). Ends with "N passed, N failed".
set -euo pipefail
repo=$(cd "$(dirname "$0")/.." && pwd)
work=/tmp/vd-tests

dotnet build "$repo/tests/VelteDor.Launcher.Tests" -c Release -v q -nologo
id velte >/dev/null 2>&1 || useradd -m velte
# Debian's PostgreSQL keeps its socket lock in /var/run/postgresql, which its group may write.
usermod -aG postgres velte
"$repo/stubs/testnet.sh" up

# A copy the test user can read wherever the checkout lives; the launcher under test installs into it.
rm -rf "$work"
mkdir -p "$work/stubs"
cp -r "$repo/tests/VelteDor.Launcher.Tests/bin/Release/net48" "$work/bin"
cp "$repo/stubs/update-private.pem" "$work/stubs/"
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
cp "$packages"/xunit.runner.console/2.9.3/tools/net48/* "$work/bin/"
chown -R velte "$work"

set +e
ip netns exec vd-lan runuser -u velte -- bash -c \
    "source /tmp/velte-testnet/env && cd $work/bin && mono xunit.console.exe VelteDor.Launcher.Tests.dll -parallel none -noshadow -xml $work/results.xml"
code=$?
"$repo/stubs/testnet.sh" down
python3 - "$work/results.xml" <<'PY'
import sys, xml.etree.ElementTree as et
try:
    runs = et.parse(sys.argv[1]).getroot().findall("assembly")
except Exception:
    runs = []
passed = sum(int(a.get("passed", 0)) for a in runs)
failed = sum(int(a.get("failed", 0)) + int(a.get("errors", 0)) for a in runs)
print(f"{passed} passed, {failed or (0 if runs else 1)} failed")
PY
exit $code
