#!/usr/bin/env bash
# Builds SytaTix and runs every test; without a display it starts its own Xvfb and openbox.
set -euo pipefail
cd "$(dirname "$0")/.."
if [ -z "${DISPLAY:-}" ]; then
  exec xvfb-run -a -s "-screen 0 1600x1000x24 -nolisten tcp" bash -c 'openbox & sleep 1; dotnet test tests/SytaTix.Tests'
fi
dotnet test tests/SytaTix.Tests
