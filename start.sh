#!/bin/bash
# Starts DSAssist on this machine as the service manager would: builds it, sets up the stand-in
# install of the watched server at $DS_INSTALL (all lower-case) with its MySQL and services, then runs
# the service under Mono with the service-manager stand-in beside the exe. Ctrl-C stops it.
set -e
cd "$(dirname "$0")"
dotnet build src/DSAssist.csproj -c Release -v q -nologo > /dev/null
BIN=src/bin/Release/net48
bash stubs/dualshield/setup.sh "${DS_INSTALL:-/opt/dualshield}" "$BIN"
cd "$BIN"
MONO_IOMAP=all exec mono DSAssist.exe
