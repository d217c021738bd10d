#!/bin/bash
# Builds every project of the solution and runs all tests (under Mono, with an X display for WinForms).
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build Daldelia.sln
xvfb-run -a dotnet test Daldelia.sln --no-build
