#!/bin/sh
# Starts the companion with the stand-ins from stubs/: the share server and identity provider on
# 127.0.0.1:8765, the browser stand-in as BROWSER, a package identity (version 1.0.0) installed
# from the stand-in's .appinstaller, and Xvfb when there is no display. Extra arguments go to the
# companion (e.g. --share-text "Hej").
set -e
cd "$(dirname "$0")"
dotnet build src/AgentShareCompanion.csproj -v q -nologo >/dev/null
dotnet build stubs/server/server.csproj -v q -nologo >/dev/null
bin=src/bin/Debug/net48
data="${XDG_DATA_HOME:-$HOME/.local/share}/AgentShareCompanion"
mkdir -p "$data"
[ -f "$data/config.json" ] || cp stubs/config.json "$data/config.json"
[ -f "$bin/AppxManifest.xml" ] || echo '<Package><Identity Name="AgentShare.Companion" Version="1.0.0.0"/></Package>' > "$bin/AppxManifest.xml"
echo "http://127.0.0.1:8765/companion.appinstaller" > "$bin/AppInstallerUri.txt"
if ! curl -s -o /dev/null http://127.0.0.1:8765/; then
  mono stubs/server/bin/Debug/net48/share-server.exe 8765 "$data/share-server" &
  sleep 2
fi
if [ -z "$DISPLAY" ]; then
  Xvfb :99 -screen 0 1280x800x24 & export DISPLAY=:99; sleep 1
fi
export BROWSER="$PWD/stubs/browser"
exec mono "$bin/AgentShareCompanion.exe" "$@"
