#!/bin/bash
# Builds every project of the solution and runs all tests (under Mono, with an X display for WinForms).
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build Daldelia.sln

# The Daldelia SOAP stand-in for the JaltaNo and admin tests: sample videos, a copy of the sample data, a free port.
videos=$(mktemp -d)
data=$(mktemp -d)
bash stubs/DaldeliaServer/make-videos.sh "$videos"
cp -r stubs/DaldeliaServer/data/. "$data"
port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
mono stubs/DaldeliaServer/bin/Debug/net48/DaldeliaServer.exe "$port" "$data" > "$data/server.log" 2>&1 &
server=$!
trap 'kill $server; rm -rf "$videos" "$data"' EXIT
until grep -q listening "$data/server.log"; do kill -0 $server; sleep 0.2; done
export DALDELIA_SERVER_URL="http://localhost:$port/SubtitlesAPI2.asmx" DALDELIA_VIDEOS="$videos" DALDELIA_DATA="$data"

xvfb-run -a dotnet test Daldelia.sln --no-build
