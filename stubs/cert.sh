#!/usr/bin/env bash
# Makes, in stubs/out/, the localhost certificate that the Realtime stand-in serves and a trust bundle
# for SSL_CERT_FILE: the system's bundle followed by that certificate. Does nothing when they are there.
set -e
out="$(cd "$(dirname "$0")" && pwd)/out"
[ -f "$out/bundle.pem" ] && exit 0
mkdir -p "$out"
openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=localhost" \
  -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" \
  -keyout "$out/key.pem" -out "$out/cert.pem" 2>/dev/null
cat /etc/ssl/certs/ca-certificates.crt "$out/cert.pem" >"$out/bundle.pem"
