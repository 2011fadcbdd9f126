#!/usr/bin/env bash
# Starts the stand-in servers (OE backend, VPN gateway, UDP reflector), points the app's settings
# at them, then runs the app with the given arguments; everything stops with the app.
set -e
cd "$(dirname "$0")/.."
dotnet build -v q -nologo DalrotiaAppHostOSX >/dev/null
dotnet build -v q -nologo stubs/OeServer >/dev/null
run=$(mktemp -d)
trap 'kill $(jobs -p) 2>/dev/null' EXIT
dotnet stubs/OeServer/bin/Debug/net10.0/OeServer.dll "${OE_PORT:-5080}" >"$run/oe.log" &
bash stubs/gateway/start.sh "${GATEWAY_PORT:-1194}" "$run/gateway" >"$run/gateway.log" 2>&1 &
socat UDP4-RECVFROM:500,bind=127.0.0.1,fork PIPE &
socat UDP4-RECVFROM:4500,bind=127.0.0.1,fork PIPE &
while [ ! -s "$run/gateway/cert.pem" ]; do sleep 0.2; done
python3 - "$run/gateway/cert.pem" <<PY
import json, os, sys
path = os.path.expanduser('~/.config/Dalrotia/defaults.json')
os.makedirs(os.path.dirname(path), exist_ok=True)
values = json.load(open(path)) if os.path.exists(path) else {}
api = 'http://127.0.0.1:${OE_PORT:-5080}/'
values.update(oe_api=api, oe_websocket='ws://127.0.0.1:${OE_PORT:-5080}/acp', tracking_url=api + 'track',
              openvpn_port='${GATEWAY_PORT:-1194}', openvpn_ca=open(sys.argv[1]).read())
json.dump(values, open(path, 'w'))
PY
PATH="$PWD/stubs/bin:$PATH" dotnet DalrotiaAppHostOSX/bin/Debug/net10.0/DalrotiaAppHostOSX.dll "$@"
