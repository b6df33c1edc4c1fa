#!/usr/bin/env bash
# Starts the program here: builds it, starts Xvfb when there is no display, then runs it under
# Mono with the Win32 stand-in. Arguments (such as --page timer) go to the program.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build src -nologo -v q >/dev/null
out=src/bin/Debug/net48
if [ -z "${DISPLAY:-}" ]; then
  Xvfb :99 -screen 0 1600x900x24 >/dev/null 2>&1 &
  export DISPLAY=:99
  sleep 1
fi
exec mono --config "$out/mono.config" "$out/Desktop.exe" "$@"
