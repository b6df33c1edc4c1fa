#!/usr/bin/env bash
# Starts the program here: builds it and the weather stand-in, starts Xvfb when there is no
# display, the weather stand-in on 127.0.0.1:8766 (NINJA_WEATHER_URL points the program at it),
# then the program under Mono with the Win32 stand-in. Arguments (such as --page timer) go to the
# program.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build src -nologo -v q >/dev/null
dotnet build stubs/weather -nologo -v q >/dev/null
out=src/bin/Debug/net48
if [ -z "${DISPLAY:-}" ]; then
  Xvfb :99 -screen 0 1600x900x24 >/dev/null 2>&1 &
  export DISPLAY=:99
  sleep 1
fi
mono stubs/weather/bin/Debug/net48/WeatherStub.exe "${NINJA_WEATHER_PORT:-8766}" &
weather=$!
trap 'kill $weather 2>/dev/null' EXIT
export NINJA_WEATHER_URL=${NINJA_WEATHER_URL:-http://127.0.0.1:${NINJA_WEATHER_PORT:-8766}}
mono --config "$out/mono.config" "$out/Desktop.exe" "$@"
