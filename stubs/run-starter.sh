#!/usr/bin/env bash
# Starts the update server stand-in (stubs/UpdateServer) on 127.0.0.1, publishing the stand-in client
# (stubs/StandInClient) as its release, and zenravia-next.exe under Xvfb and Mono pointed at it, in a fresh folder.
# Needs the dotnet SDK and the Debian packages mono-complete and xvfb (imagemagick for the screenshots, trayer
# as the tray host for the starter's tray icon).
#   stubs/run-starter.sh [zenravia-next arguments, e.g. --preview]
# Settings: WORK (folder, default a new one in /tmp; reuse it for a second start), VERSION (default 1.0.0),
# FAULT (unpublished|bad-signature|wrong-size|wrong-hash), PORT (default 5080), SHOTS (seconds between
# screenshots of the Xvfb screen, saved as $WORK/shot-N.png; default 3, 0 for none).
set -euo pipefail
cd "$(dirname "$0")/.."
work=${WORK:-$(mktemp -d /tmp/zenravia-next.XXXXXX)}
port=${PORT:-5080}
dotnet build Zenravia/zenravia-next.csproj -f net48 -o "$work/app" -v q -nologo
dotnet build stubs/StandInClient/StandInClient.csproj -o "$work/release" -v q -nologo
dotnet build stubs/UpdateServer/UpdateServer.csproj -o "$work/server" -v q -nologo
dotnet "$work/server/UpdateServer.dll" "$work/release" "${VERSION:-1.0.0}" --port "$port" ${FAULT:+--fault "$FAULT"} &
server=$!
trap 'kill $server' EXIT
for _ in $(seq 100); do (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.2; done
echo "zenravia-next in $work/app"
export ZENRAVIA_UPDATE_SERVER="http://127.0.0.1:$port" PATH="$PWD/stubs/Notepad:$PATH" WORK="$work" SHOTS="${SHOTS:-3}"
xvfb-run -a bash -c '! command -v trayer >/dev/null || trayer --edge top --align right --widthtype request --height 24 &
    mono "$WORK/app/zenravia-next.exe" "$@" & starter=$!; n=0
    while kill -0 $starter 2>/dev/null; do sleep "${SHOTS/#0/1}"; [ "$SHOTS" = 0 ] || ! command -v import >/dev/null || import -window root "$WORK/shot-$((n+=1)).png"; done
    wait $starter' zenravia-next "$@"
