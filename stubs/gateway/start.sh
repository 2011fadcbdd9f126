#!/usr/bin/env bash
# Stand-in for the VPN gateway: Debian's openvpn in server mode on 127.0.0.1 with a self-signed
# certificate made at start; check-user.py checks the credentials. Usage: start.sh <port> <folder>
set -e
port=$1
folder=$2
mkdir -p "$folder"
openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=gateway -keyout "$folder/key.pem" -out "$folder/cert.pem" 2>/dev/null
exec openvpn --server 10.8.0.0 255.255.255.0 --dev tun --ifconfig-noexec --route-noexec --local 127.0.0.1 --port "$port" \
    --ca "$folder/cert.pem" --cert "$folder/cert.pem" --key "$folder/key.pem" --dh none --verify-client-cert none \
    --username-as-common-name --script-security 2 --auth-user-pass-verify "$(dirname "$0")/check-user.py" via-file --verb 1
