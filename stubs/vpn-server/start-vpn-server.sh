#!/usr/bin/env bash
# Stand-in for the VPN provider's server: Debian's openvpn in server mode on 127.0.0.1 (UDP, a free
# port) with a throwaway openssl PKI made at start. Clients show no certificate; their username and
# password must match the two lines of <folder>/credentials, which the caller writes. No routes or
# redirect are pushed. Writes <folder>/client.ovpn (remote 127.0.0.1, the CA inline) for the
# caller, then runs the server in the foreground until it is stopped.
# Usage: start-vpn-server.sh <folder>
set -euo pipefail
folder=$(realpath "${1:?usage: start-vpn-server.sh <folder>}")
cd "$folder"
[ -f credentials ] || { echo "write $folder/credentials first: username, then password" >&2; exit 2; }

openssl req -x509 -newkey ec -pkeyopt ec_paramgen_curve:prime256v1 -nodes -days 2 \
    -subj "/CN=DravoRio stand-in CA" -keyout ca.key -out ca.crt 2>/dev/null
openssl req -newkey ec -pkeyopt ec_paramgen_curve:prime256v1 -nodes \
    -subj "/CN=vpn-stand-in" -keyout server.key -out server.csr 2>/dev/null
printf 'keyUsage=digitalSignature,keyAgreement\nextendedKeyUsage=serverAuth\n' > server.ext
openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 2 \
    -extfile server.ext -out server.crt 2>/dev/null

port=$(python3 -c 'import socket; s = socket.socket(socket.AF_INET, socket.SOCK_DGRAM); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')

cat > server.conf <<CONF
local 127.0.0.1
port $port
proto udp
dev tun
topology subnet
server 10.89.0.0 255.255.255.0
ca $folder/ca.crt
cert $folder/server.crt
key $folder/server.key
dh none
verify-client-cert none
username-as-common-name
script-security 2
auth-user-pass-verify "/usr/bin/cmp -s $folder/credentials" via-file
keepalive 5 30
explicit-exit-notify 1
verb 3
CONF

{
    printf 'client\ndev tun\nproto udp\nremote 127.0.0.1 %s\nnobind\nauth-user-pass\nremote-cert-tls server\nverb 3\n<ca>\n' "$port"
    cat ca.crt
    printf '</ca>\n'
} > client.ovpn.part
mv client.ovpn.part client.ovpn

exec openvpn --config server.conf
