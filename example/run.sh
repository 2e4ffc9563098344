#!/usr/bin/env bash
# Runs the example against the Realtime stand-in in stubs/, which it starts and stops again when the
# example ends: example/run.sh <session id> <magic> [security mode] [credential]
set -e
cd "$(dirname "$0")/.."
bash stubs/cert.sh
dotnet build --nologo -tl:off -clp:ErrorsOnly LiveAgent.slnx
(cd stubs/SupabaseRealtime && exec dotnet bin/Debug/net10.0/SupabaseRealtime.dll >../out/realtime.log 2>&1) &
realtime=$!
trap 'kill $realtime' EXIT
for try in $(seq 50); do
  curl -s -o /dev/null --cacert stubs/out/cert.pem https://127.0.0.1:54321/ && break
  sleep 0.2
done
SSL_CERT_FILE=$PWD/stubs/out/bundle.pem dotnet example/bin/Debug/net10.0/Example.dll "$@"
