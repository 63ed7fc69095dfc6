#!/usr/bin/env bash
# Builds and starts the program with the sync server stand-in (stubs/sync_server.py) beside it.
# Where there is no display it runs itself under Xvfb, with trayer as the system tray.
# Settings that point the program at the stand-in: proxy server http://127.0.0.1:$SYNC_PORT,
# HTTPS off, user name and password of the demo account.
set -e
cd "$(dirname "$0")"
if [ -z "$DISPLAY" ]; then
  START_TRAY=1 exec xvfb-run -a -s "-screen 0 1024x768x24" "$0" "$@"
fi
dotnet build src/RalleRio/RalleRio.csproj -v q -nologo
if [ -n "$START_TRAY" ]; then
  trayer --edge top --align left --widthtype pixel --width 100 --height 24 &
  tray=$!
fi
port=${SYNC_PORT:-8123}
python3 stubs/sync_server.py --port "$port" --user "${SYNC_USER:-demo:demo}" &
server=$!
trap 'kill $server ${tray:-} 2>/dev/null' EXIT
mono src/RalleRio/bin/Debug/net48/RalleRio.exe "$@"
