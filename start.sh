#!/usr/bin/env bash
# Starts the stand-in server on the desktop's default address, then the desktop against it; the
# server stops when the desktop exits. The server prints the one-time bootstrap code.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Quorum.sln
dotnet run --no-build --project stubs/QuorumServer -- --urls http://127.0.0.1:5080 &
server=$!
trap 'kill $server' EXIT
dotnet run --no-build --project 002_QuorumDesktop
