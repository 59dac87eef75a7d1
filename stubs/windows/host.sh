#!/bin/bash
# Stand-in for what a new Windows host has and cloning uses, under folder ROOT: programfiles, systemroot with
# its System32\drivers\etc\hosts, and the registry keys of registry.csx (Mono's registry: MONO_REGISTRY_PATH).
# Usage: host.sh ROOT
set -e
mkdir -p "$1/programfiles" "$1/windows/System32/drivers/etc"
[ -f "$1/windows/System32/drivers/etc/hosts" ] || printf '127.0.0.1 localhost\n' > "$1/windows/System32/drivers/etc/hosts"
csharp "$(dirname "$0")/registry.csx"
