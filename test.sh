#!/bin/bash
# Builds every project of the solution and runs all tests (under Mono, with an X display for WinForms).
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build Daldelia.sln

# Stand-in servers the tests need, on 127.0.0.1, stopped by their pid when this script ends.
pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT
wait_port() { for _ in $(seq 100); do (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0; sleep 0.2; done; echo "nothing listens on port $1" >&2; return 1; }
# The six subtitle websites of the provider plug-ins; the plug-ins reach it as their web proxy.
mono stubs/SubtitleSites/bin/Debug/net48/SubtitleSites.exe 8411 & pids+=($!)
wait_port 8411

http_proxy=http://127.0.0.1:8411 xvfb-run -a dotnet test Daldelia.sln --no-build
