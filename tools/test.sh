#!/usr/bin/env bash
# Installs what the tests need, builds every project in the solution and runs every test.
# Run as root: the service tests bring real OpenVPN tunnels up (/dev/net/tun).
set -euo pipefail
cd "$(dirname "$0")/.."
# The service tests need Debian's openvpn (client and stand-in server), openssl and gcc (the WFP stand-in).
missing=()
for tool in openvpn openssl gcc; do
    command -v "$tool" >/dev/null || missing+=("$tool")
done
if [ ${#missing[@]} -gt 0 ]; then
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}"
fi
dotnet test DravoRio.slnx
