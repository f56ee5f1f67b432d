#!/usr/bin/env bash
# Starts QuariRel here: builds if needed, starts the SelneNo stand-in on a loopback port, points the
# program's settings at it when they are not set yet, and runs QuariRel.exe under Mono.
set -euo pipefail
cd "$(dirname "$0")/.."
URL="${SELNENO_URL:-http://127.0.0.1:5080/api/}"
EXE=src/QuariRel/bin/Debug/net48/QuariRel.exe
SERVER=stubs/SelneNoServer/bin/Debug/net48/SelneNoServer.exe
[ -f "$EXE" ] && [ -f "$SERVER" ] || dotnet build QuariRel.sln
DATA=/usr/share/QuariRel
mkdir -p "$DATA"
[ -f "$DATA/ayarlar.json" ] || printf '{\n  "ApiBaseUrl": "%s",\n  "TenantHost": "demo.selneno.example"\n}\n' "$URL" > "$DATA/ayarlar.json"
mono "$SERVER" "$URL" stubs/SelneNoServer/selneno.json stubs/SelneNoServer/isler stubs/SelneNoServer/sonuclar &
trap 'kill $! 2>/dev/null' EXIT
if [ -n "${DISPLAY:-}" ]; then mono "$EXE" "$@"; else xvfb-run -a mono "$EXE" "$@"; fi
