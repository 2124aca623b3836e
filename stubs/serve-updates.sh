#!/bin/sh
# Stand-in for the update server (not the real one): serves stubs/update over HTTP on 127.0.0.1.
# Point the launcher at it with LAUNCHER_UPDATE_URL=http://127.0.0.1:${PORT}/
PORT="${1:-8000}"
exec python3 -m http.server "$PORT" --bind 127.0.0.1 --directory "$(dirname "$0")/update"
