#!/bin/bash
# Starts cluster node N (1, 2, ...) on this machine: a network namespace of its own on the bridge br-dsassist
# (the host is 10.214.0.1, node N is 10.214.0.(10+N)) with its own copy of the built service, registry and
# Windows stand-ins under /opt/dsnodeN (start the nodes one after the other), and (unless --no-install) the stand-in install of the watched server
# at /opt/dsnodeN/ds; then runs the service there in the foreground. Build first: dotnet build src/DSAssist.csproj -c Release
set -e
N=$1; ROOT=/opt/dsnode$N; NS=dsnode$N; ADDR=10.214.0.$((10 + N))
REPO=$(cd "$(dirname "$0")/.." && pwd)
if ! ip link show br-dsassist > /dev/null 2>&1; then
  ip link add br-dsassist type bridge && ip addr add 10.214.0.1/24 dev br-dsassist && ip link set br-dsassist up
fi
ip netns del "$NS" 2> /dev/null || true
ip link del "v-$NS" 2> /dev/null || true
ip netns add "$NS"
ip link add "v-$NS" type veth peer name "e-$NS"
ip link set "e-$NS" netns "$NS" && ip link set "v-$NS" master br-dsassist && ip link set "v-$NS" up
ip netns exec "$NS" sh -c "ip addr add $ADDR/24 dev e-$NS && ip link set e-$NS up && ip link set lo up"
mkdir -p "$ROOT"
rm -rf "$ROOT/bin" && cp -r "$REPO/src/bin/Release/net48" "$ROOT/bin" && rm -f "$ROOT/bin/cfg.xml" "$ROOT/bin/log.txt"
export MONO_REGISTRY_PATH=$ROOT/registry MONO_IOMAP=all
# The Windows host's folders and tools that cloning uses (stubs/windows).
export programfiles=$ROOT/programfiles systemroot=$ROOT/windows PATH=$REPO/stubs/windows:$PATH
mkdir -p "$programfiles" "$systemroot/System32/drivers/etc"
[ -f "$systemroot/System32/drivers/etc/hosts" ] || printf '127.0.0.1 localhost\n' > "$systemroot/System32/drivers/etc/hosts"
csharp "$REPO/stubs/windows/registry.csx"
[ "$2" = "--no-install" ] || ip netns exec "$NS" bash "$REPO/stubs/dualshield/setup.sh" "$ROOT/ds" "$ROOT/bin"
echo "node $N: http://$ADDR:8097/"
cd "$ROOT/bin" && exec ip netns exec "$NS" mono DSAssist.exe
