#!/usr/bin/env bash
# Builds PririNix and starts it here under Mono, with the stand-ins from stubs/: the update feed
# and license server (stubs/server.py on 127.0.0.1:8787) and, where no display runs, Xvfb with
# Debian's trayer as the system tray. The text mouse of the user32 stand-in reads standard input.
set -e
cd "$(dirname "$0")"
dotnet build src/PririNix.csproj -nologo -v q
python3 stubs/server.py 8787 &
server=$!
trap 'kill $server ${xvfb:-} ${tray:-} 2>/dev/null' EXIT
if [ -z "${DISPLAY:-}" ]; then
    Xvfb :77 -screen 0 1280x800x24 & xvfb=$!
    export DISPLAY=:77
    sleep 1
    trayer --edge top --align right --widthtype pixel --width 200 --height 24 & tray=$!
    sleep 1
fi
# Every Windows has the Run key that "Run at startup" writes to; Mono's registry starts without it.
mkdir -p ~/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/run
export PRIRINIX_UPDATE_URL=http://127.0.0.1:8787/update.json
export PRIRINIX_LICENSE_URL=http://127.0.0.1:8787
mono src/bin/Debug/net48/PririNix.exe
