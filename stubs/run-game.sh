#!/usr/bin/env bash
# Starts the game with its servers: the server stand-in (stubs/Servers) on 127.0.0.1 first, then, once it
# listens, the Player with the host setting that points the game's servers at it, and with this script's
# arguments (e.g. --platform Android --data .data). The server stops when the Player ends.
set -euo pipefail
cd "$(dirname "$0")/.."
port=${PORT:-5100}
url=http://127.0.0.1:$port
set -m                      # the server gets a process group of its own, stopped as a whole
dotnet run --project stubs/Servers -- --urls "$url" >&2 &
server=$!
set +m
trap 'kill -- -$server 2>/dev/null || true' EXIT
until (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; do
  kill -0 $server 2>/dev/null || { echo "the server stand-in did not start on $url" >&2; exit 1; }
  sleep 0.2
done
dotnet run --project stubs/Player -- \
  --hosts "companion-chat.example=$url,rusk-chat.example=$url/rusk,weather-proxy.example=$url" "$@"
