#!/usr/bin/env bash
# Installs and starts the stand-in servers (stubs/) on 127.0.0.1 with free ports, hands their
# addresses to the tests through S3_ENDPOINT and MONGO_URL, builds and runs the tests, and stops
# the stand-ins again.
set -euo pipefail
cd "$(dirname "$0")"
npm ci --prefix stubs --no-audit --no-fund --loglevel=error
out=$(mktemp -d)
node stubs/s3/server.js > "$out/s3" &
s3=$!
node stubs/mongo/server.js > "$out/mongo" &
mongo=$!
trap 'kill $s3 $mongo 2>/dev/null; rm -rf "$out"' EXIT
port() {
  for _ in $(seq 100); do
    [ -s "$out/$1" ] && { head -1 "$out/$1"; return; }
    sleep 0.1
  done
  echo "the $1 stand-in did not start" >&2
  return 1
}
s3_port=$(port s3)
mongo_port=$(port mongo)
export S3_ENDPOINT=127.0.0.1:$s3_port MONGO_URL=mongodb://127.0.0.1:$mongo_port
dotnet test Backend.slnx "$@"
