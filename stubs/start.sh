#!/usr/bin/env bash
# Starts the launcher with its stand-ins: builds, lays out run/ (git ignores it) with CC_Launcher.exe, CC_Server.exe
# and a CC_launcher.txt on 127.0.0.1, publishes patch 1 (the game stand-in) with the EZ Patch stand-in,
# serves the site on 127.0.0.1:PORT (default 8080) and starts the launcher; the web server stops when it closes.
set -euo pipefail
cd "$(dirname "$0")/.."
port=${PORT:-8080}
bin=bin/Debug/net48
for p in src/Launcher stubs/CC_Server stubs/CrimeCraft stubs/EZPatch; do dotnet build -nologo -v q "$p"; done
mkdir -p run/www run/gamefiles/Binaries
[ -f run/CC_launcher.txt ] || printf 'host=127.0.0.1\r\nsite=http://127.0.0.1:%s/crimecraft/\r\n' "$port" > run/CC_launcher.txt
cp src/Launcher/$bin/CC_Launcher.exe stubs/CC_Server/$bin/CC_Server.exe run/
if [ ! -f run/www/crimecraft/patches/manifest.txt ]; then
    cp stubs/CrimeCraft/$bin/CrimeCraft.exe run/gamefiles/Binaries/
    mono stubs/EZPatch/$bin/EZPatch.exe run/www/crimecraft run/gamefiles 1 --required --notes "The game"
fi
python3 -m http.server --bind 127.0.0.1 "$port" --directory run/www >/dev/null 2>&1 &
trap "kill $!" EXIT
sleep 1
cd run && MONO_IOMAP=all mono CC_Launcher.exe
