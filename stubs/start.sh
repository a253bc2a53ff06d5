#!/usr/bin/env bash
# The one start command: builds what is missing, lays out a game folder (run/game) with the
# launcher and the Windows API stand-in, starts the stand-in server on a copy of the data
# folder (stubs/data unless one is given), and starts the launcher against it. The server
# stops when the launcher exits.
#
#   stubs/start.sh [data-folder]
#   PORT=28080                 the stand-in server's HTTP port
#   S4CLIENT_STANDIN=error     the game shows an error in game; =crash: it crashes at start
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
root=$(dirname "$here")
data=$(cd "${1:-$here/data}" && pwd)
port=${PORT:-28080}
run=$root/run
build=$root/src/bin/Debug/net48

dotnet build "$root/src/BridaTec.Launcher.csproj" -nologo -v quiet
mkdir -p "$run/game"
cp "$build/BridaTec.Launcher.exe" "$build/BridaTec.Launcher.exe.config" "$run/game/"
gcc -shared -fPIC -O2 $(pkg-config --cflags mono-2) -o "$run/game/libuser32.so" "$here/winapi.c"
cp "$run/game/libuser32.so" "$run/game/libiphlpapi.so"

# The server serves a copy, with the game client and this launcher build among its game files.
rm -rf "$run/server"
cp -r "$data" "$run/server"
mcs -nologo -out:"$run/server/game/S4Client.exe" "$here/S4Client.cs"
cp "$build/BridaTec.Launcher.exe" "$run/server/game/"
mcs -nologo -r:System.Web.Extensions -out:"$run/StubServer.exe" "$here/StubServer.cs"

mono "$run/StubServer.exe" "$run/server" "$port" > "$run/server.log" 2>&1 &
server=$!
trap 'kill $server 2>/dev/null || true' EXIT
sleep 1

url=http://127.0.0.1:$port/
cd "$run/game"
launch=(mono BridaTec.Launcher.exe --update-url "$url" --client-edit-url "$url" --client-edit-packs-url "${url}packs/")
if [ -n "${DISPLAY:-}" ]; then
    "${launch[@]}"
else
    xvfb-run -a -s "-screen 0 1024x768x24" "${launch[@]}"
fi
