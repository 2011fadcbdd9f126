#!/usr/bin/env bash
# Installs what the stand-ins need (openvpn, socat), makes the UDP reflector's host name resolve
# to this machine and links the osascript stand-in. Safe to run again.
set -e
cd "$(dirname "$0")/.."
if ! command -v openvpn >/dev/null || ! command -v socat >/dev/null; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq openvpn socat >/dev/null
fi
grep -q "udp-reflector.tunnel-gateway.example" /etc/hosts || echo "127.0.0.1 udp-reflector.tunnel-gateway.example" >> /etc/hosts
if [ -e stubs/bin/osascript ]; then ln -sf "$PWD/stubs/bin/osascript" /usr/bin/osascript; fi
