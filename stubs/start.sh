#!/usr/bin/env bash
# Builds everything, starts the game server stand-in, puts the client stand-in (Client.exe) in the
# launcher's default game folder, runs the launcher (under Xvfb when there is no display), stops the
# server when the launcher ends and shows the client's log.
set -eu
cd "$(dirname "$0")/.."
dotnet build
out=src/bin/Debug/net48
game=$out/Text65
mkdir -p "$game"
cp -r stubs/Client/bin/Debug/net48/. "$game/"
rm -f "$game/client.log"
mono stubs/Server/bin/Debug/net48/Server.exe &
server=$!
trap 'kill $server' EXIT
sleep 1
if [ -n "${DISPLAY:-}" ]; then
    mono "$out/Delagginoger.exe"
else
    xvfb-run -a mono "$out/Delagginoger.exe"
fi
cat "$game/client.log"
