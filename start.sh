#!/usr/bin/env bash
# Starts the stand-in server on the desktop's default address, then the desktop against it; the
# server stops when the desktop exits. The server prints the one-time bootstrap code.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Quorum.sln
export QUORUM_SERVER_URL=http://127.0.0.1:5080/
dotnet run --no-build --project stubs/QuorumServer -- --urls "$QUORUM_SERVER_URL" &
server=$!
trap 'kill $server' EXIT
# The desktop checks the server once at start, so it waits until the server answers.
until curl -fs "${QUORUM_SERVER_URL}api/auth/status" >/dev/null; do sleep 0.5; done
dotnet run --no-build --project Quorum.Desktop
