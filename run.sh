#!/usr/bin/env bash
# Builds the program, fills the missing tools in its tools/ folder and starts it under Mono
# (under xvfb-run where there is no display).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build src/YtDlpQueueDesktop.csproj -c Release -v q -nologo
out=src/bin/Release/net48
mkdir -p "$out/tools"
[ -e "$out/tools/yt-dlp.exe" ] || install -m 755 stubs/yt-dlp/yt-dlp.py "$out/tools/yt-dlp.exe"
[ -e "$out/tools/ffmpeg.exe" ] || install -m 755 "$(command -v ffmpeg)" "$out/tools/ffmpeg.exe"
if [ ! -e "$out/tools/deno.exe" ]; then
  [ -x .cache/node_modules/deno/deno ] || npm install --prefix .cache --no-save --no-audit --no-fund deno@2.9.6
  install -m 755 .cache/node_modules/deno/deno "$out/tools/deno.exe"
fi
export MONO_IOMAP=all
if [ -n "${DISPLAY:-}" ]; then exec mono "$out/YtDlpQueueDesktop.exe"; fi
exec xvfb-run -a -s "-screen 0 1280x900x24" mono "$out/YtDlpQueueDesktop.exe"
