#!/usr/bin/env bash
# Starts the plug-in in the CorelDRAW stand-in on a drawing (the sample by default), with the
# backend stand-in on a free loopback port that the plug-in's settings point at. Commands come from
# standard input; the backend stops when the host ends.
set -euo pipefail
cd "$(dirname "$0")"
drawing=$(realpath "${1:-stubs/CorelDraw/sample.drawing}")
./build.sh >&2
host=stubs/CorelDraw/bin/Release/net48
port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
origin="http://127.0.0.1:$port"
log=$(mktemp)
mono stubs/Backend/bin/Release/net48/Backend.exe "$origin/" 3600 1.021 > "$log" 2>&1 &
backend=$!
trap 'kill $backend 2>/dev/null; rm -f "$log"' EXIT
printf '{ "apiBaseUrl": "%s", "webAppUrl": "%s/app" }\n' "$origin" "$origin" > "$host/PluginSettings.json"
for _ in $(seq 50); do grep -q listening "$log" && break; sleep 0.2; done
mono "$host/CorelDrawStandIn.exe" "$drawing"
