#!/usr/bin/env bash
# Starts PelriRix the way a user runs it here: builds it, puts the stand-in config and the
# winstub library beside the exe, starts the stand-in server (log: stubs/run/server.log), installs
# the recognition runtime into RuntimeInstaller.BaseDir by hand (the stand-in archive can't match
# the fixed SHA-256), puts the powershell.exe stand-in on the PATH, serves the forms' font with
# stubs/fonts.conf and runs the exe with Mono.
# Usage: bash stubs/start.sh [--no-runtime]   (--no-runtime removes the runtime, so the install
# dialog shows). Needs an X display (DISPLAY, or xvfb-run).
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
run=$root/stubs/run
port=18931
dotnet build "$root/PelriRix.sln" -c Release -nologo -v q
out=$root/src/PelriRix/bin/Release/net48
gcc -shared -fPIC -O2 -o "$out/libwinstub.so" "$root/stubs/winstub/winstub.c" -lX11
cp "$root/stubs/PelriRix.exe.config" "$out/"
bash "$root/stubs/make-runtime.sh" "$run"
base=${XDG_DATA_HOME:-$HOME/.local/share}/PelriRix/runtime
rm -rf "$base"
if [ "${1:-}" != "--no-runtime" ]; then mkdir -p "$(dirname "$base")"; cp -r "$run/runtime" "$base"; fi
if [ ! -f "$run/download/version.json" ]; then
  # The published version is this one: the start goes on without an update.
  sha=$(sha256sum "$out/PelriRix.exe" | cut -d' ' -f1)
  echo "{\"quiz\":{\"version\":\"1.0.0\",\"url\":\"http://127.0.0.1:$port/download/PelriRix.exe\",\"sha256\":\"$sha\",\"notes\":\"\"}}" > "$run/download/version.json"
fi
mono "$root/stubs/StandInServer/bin/Release/net48/StandInServer.exe" $port "$run/download" "$run/feedback.log" >> "$run/server.log" 2>&1 &
server=$!
trap 'kill $server 2>/dev/null' EXIT
for i in $(seq 100); do (echo > /dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.1; done
cd "$out"
FONTCONFIG_FILE="$root/stubs/fonts.conf" PATH="$root/stubs:$PATH" mono PelriRix.exe
