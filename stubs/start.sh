#!/usr/bin/env bash
# Runs QuaneVia once against the stub update server (after bash build.sh):
#   bash stubs/start.sh <latest updater version> <latest vibe version> [QuaneVia's arguments]
set -eu
root=$(cd "$(dirname "$0")/.." && pwd)
out=$root/QuaneVia/bin/Debug/net48
port=${PORT:-8765}
export MONO_IOMAP=all
rm -f "$out/FenvaNiaLiveUpdate.log" "$out/UpdateServer.log"
# The server points liveupdatehost in the registry at itself.
mono "$root/stubs/UpdateServer/bin/Debug/net48/UpdateServer.exe" "$port" "$1" "$2" > "$out/UpdateServer.log" &
server=$!
until grep -q listening "$out/UpdateServer.log"; do
    kill -0 $server
    sleep 0.2
done
# QuaneVia is a copy of Mono's runtime that build.sh put beside QuaneVia.exe.
(cd "$out" && ./QuaneVia QuaneVia.exe "${@:3}")
sleep 2 # FenvaNiaLiveUpdate.exe, when started, runs on after QuaneVia
kill $server
cat "$out/UpdateServer.log"
echo "== FenvaNiaLiveUpdate.log"
cat "$out/FenvaNiaLiveUpdate.log" 2>/dev/null || echo "(not started)"
