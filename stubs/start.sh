#!/bin/bash
# The one start command: brings up the hosts the program reaches and runs the program.
#   - INN (stubs/inn/setup.sh) when nothing answers on 127.0.0.1:119, then the sample posts (once);
#   - builds NntpApp.sln when the program or the stand-in is not built yet;
#   - the RPC stand-in (stubs/ZalraDorServer) on $STANDIN_HOST (default 127.0.0.1) port 443, its RSA
#     key kept in the config folder so a restart keeps it, and servermappings.txt pointing at it;
#   - the program under Mono in the foreground, stubs/unrar first on PATH.
# Stopping the program (/ctl/<magic>/exit or Ctrl-C) stops the stand-in started here.
# Runs as root (INN's set-up and port 443), or as a user with sudo and ports below 1024 open.
set -e
cd "$(dirname "$0")/.."
ROOT=$PWD
CFG=${XDG_CONFIG_HOME:-$HOME/.config}/ZalraDor
STANDIN_HOST=${STANDIN_HOST:-127.0.0.1}
STANDIN=$ROOT/stubs/ZalraDorServer/bin/Debug/net48/ZalraDorServer.exe
APP=$ROOT/src/bin/Debug/net48/NntpAppLinux.exe
SUDO=
[ "$(id -u)" = 0 ] || SUDO=sudo

# answers HOST PORT: true once something listens there.
answers() {
	timeout 2 bash -c "exec 3<>/dev/tcp/$1/$2" 2>/dev/null
}

answers 127.0.0.1 119 || $SUDO bash stubs/inn/setup.sh </dev/null
bash stubs/inn/post-samples.sh </dev/null
[ -f "$APP" ] && [ -f "$STANDIN" ] || dotnet build NntpApp.sln

mkdir -p "$CFG"
mono "$STANDIN" --set host=$STANDIN_HOST --set keyfile="$CFG/standin.key" &
STANDIN_PID=$!
trap 'kill $STANDIN_PID 2>/dev/null' EXIT
for i in $(seq 30); do
	answers $STANDIN_HOST 443 && break
	kill -0 $STANDIN_PID 2>/dev/null || { echo "the stand-in did not start" >&2; exit 1; }
	sleep 1
done
mono "$STANDIN" --set host=$STANDIN_HOST --write-mappings "$CFG"

echo "Starting the program; web GUI port and control magic: $CFG/webserver.dat (port<TAB>magic)"
cd "$(dirname "$APP")"
MONO_IOMAP=all PATH=$ROOT/stubs/unrar:$PATH mono NntpAppLinux.exe
