#!/bin/bash
# Starts cluster node N (1, 2, ...) on this machine: a network namespace of its own on the bridge br-dsassist
# (the host is 10.214.0.1, node N is 10.214.0.(10+N)) with its own copy of the built service, registry and
# Windows stand-ins under /opt/dsnodeN (start the nodes one after the other), and (unless --no-install) the stand-in install of the watched server
# at /opt/dsnodeN/ds; then runs the service there in the foreground. Build first: dotnet build src/DSAssist.csproj -c Release
set -e
N=$1; ROOT=/opt/dsnode$N; NS=dsnode$N; ADDR=10.214.0.$((10 + N))
REPO=$(cd "$(dirname "$0")/.." && pwd)
bash "$REPO/stubs/netns.sh" "$NS" br-dsassist 10.214.0.1 "$ADDR"
mkdir -p "$ROOT"
rm -rf "$ROOT/bin" && cp -r "$REPO/src/bin/Release/net48" "$ROOT/bin" && rm -f "$ROOT/bin/cfg.xml" "$ROOT/bin/log.txt"
export MONO_REGISTRY_PATH=$ROOT/registry MONO_IOMAP=all
# The Windows host's folders and tools that cloning uses (stubs/windows).
export programfiles=$ROOT/programfiles systemroot=$ROOT/windows PATH=$REPO/stubs/windows:$PATH
bash "$REPO/stubs/windows/host.sh" "$ROOT"
[ "$2" = "--no-install" ] || ip netns exec "$NS" bash "$REPO/stubs/dualshield/setup.sh" "$ROOT/ds" "$ROOT/bin"
echo "node $N: http://$ADDR:8097/"
cd "$ROOT/bin" && exec ip netns exec "$NS" mono DSAssist.exe
