#!/bin/bash
# Builds every project of the solution and runs all tests (under Mono, with an X display for WinForms).
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build Daldelia.sln

# Stand-in servers the tests need, on 127.0.0.1, stopped by their pid when this script ends.
pids=()
videos=$(mktemp -d)
data=$(mktemp -d)
log=$(mktemp)
trap 'kill "${pids[@]}" 2>/dev/null || true; rm -rf "$videos" "$data" "$log"' EXIT
free_port() { python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])'; }

# The six subtitle websites of the provider plug-ins; the plug-ins reach it as their web proxy.
sites=$(free_port)
mono stubs/SubtitleSites/bin/Debug/net48/SubtitleSites.exe "$sites" & pids+=($!)
until (exec 3<>"/dev/tcp/127.0.0.1/$sites") 2>/dev/null; do kill -0 "${pids[0]}"; sleep 0.2; done

# The Daldelia SOAP stand-in for the JaltaNo and admin tests: sample videos, a copy of the sample data, a free port.
bash stubs/DaldeliaServer/make-videos.sh "$videos"
start_daldelia_server() {
    cp -r stubs/DaldeliaServer/data/. "$data"
    port=$(free_port)
    mono stubs/DaldeliaServer/bin/Debug/net48/DaldeliaServer.exe "$port" "$data" > "$data/server.log" 2>&1 & server=$!
    pids+=($server)
    until grep -q listening "$data/server.log"; do kill -0 "$server"; sleep 0.2; done
    export DALDELIA_SERVER_URL="http://localhost:$port/SubtitlesAPI2.asmx" DALDELIA_VIDEOS="$videos" DALDELIA_DATA="$data"
}
start_daldelia_server

run_tests() { http_proxy=http://127.0.0.1:$sites xvfb-run -a dotnet test Daldelia.sln --no-build; }

# Mono 6.8 here now and then aborts a process as it exits ("Test Run Aborted"): then the run is made once more,
# against the Daldelia stand-in started afresh (the tests change its data).
if ! run_tests | tee "$log"; then
    grep -q "Test Run Aborted" "$log" || exit 1
    kill "$server"; rm -rf "$data"/*
    start_daldelia_server
    run_tests
fi
