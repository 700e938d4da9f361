#!/usr/bin/env bash
# Runs the given command with Azurite's blob service on 127.0.0.1:10000, starting it (and stopping it after)
# when none is running there.
set -e
cd "$(dirname "$0")"
listening() { (exec 3<>/dev/tcp/127.0.0.1/10000) 2>/dev/null; }
if ! listening; then
    [ -x node_modules/.bin/azurite-blob ] || npm ci --no-audit --no-fund
    node_modules/.bin/azurite-blob --blobHost 127.0.0.1 --blobPort 10000 --location "$(mktemp -d)" --skipApiVersionCheck --silent &
    trap "kill $!" EXIT
    for i in $(seq 100); do listening && break; sleep 0.2; done
fi
"$@"
