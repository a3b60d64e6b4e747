#!/usr/bin/env bash
# Makes the cloud replacement's self-signed certificate for 127.0.0.1/localhost and adds it to this
# machine's trust store, so the mod's HTTPS calls to the replacement verify. Output: .cert/cloud-service.pfx
# Each checkout's certificate is trusted under its own name, so several checkouts can coexist.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p .cert
if [ ! -f .cert/cloud-service.pfx ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 825 -subj "/CN=localhost" \
    -addext "subjectAltName=IP:127.0.0.1,DNS:localhost" -addext "basicConstraints=critical,CA:TRUE" \
    -keyout .cert/cloud-service.key -out .cert/cloud-service.crt 2>/dev/null
  openssl pkcs12 -export -passout pass: -inkey .cert/cloud-service.key -in .cert/cloud-service.crt -out .cert/cloud-service.pfx
fi
if [ -w /usr/local/share/ca-certificates ]; then
  fp=$(openssl x509 -in .cert/cloud-service.crt -noout -fingerprint -sha256 | tr -d ':' | cut -d= -f2 | cut -c1-16)
  cp .cert/cloud-service.crt "/usr/local/share/ca-certificates/galribex-cloud-service-$fp.crt"
  update-ca-certificates >/dev/null 2>&1 || true
fi
echo "$(pwd)/.cert/cloud-service.pfx"
