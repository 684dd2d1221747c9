#!/usr/bin/env bash
# Runs a command with the S3 stand-in (server.js: s3rver on 127.0.0.1:4568) running, then stops it by its PID.
# Installs s3rver first if needed; the server's output goes to s3rver.log here, its data to a fresh folder.
here=$(cd "$(dirname "$0")" && pwd)
[ -d "$here/node_modules/s3rver" ] || (cd "$here" && npm ci --no-audit --no-fund) || exit 1
data=$(mktemp -d)
node "$here/server.js" 4568 "$data" > "$here/s3rver.log" 2>&1 &
pid=$!
for _ in $(seq 50); do grep -q listening "$here/s3rver.log" && break; sleep 0.2; done
"$@"
code=$?
kill "$pid"
wait "$pid" 2>/dev/null
rm -rf "$data"
exit "$code"
