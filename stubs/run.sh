#!/usr/bin/env bash
# Builds, starts the stand-ins (three devices on loopback and the update server) and then the tool
# pointed at them.
set -e
cd "$(dirname "$0")/.."
dotnet build -v q -nologo
bin=src/IPUpgradeTool/bin/Debug/net48
sed -i -e 's|value="224.0.23.12"|value="127.0.0.1"|' \
    -e 's|value="http://updates.example/app/ipconfig.txt"|value="http://127.0.0.1:8671/app/ipconfig.txt"|' \
    $bin/IPUpgradeTool.exe.config
mono stubs/IPDevice/bin/Debug/net48/IPDevice.exe 0450 21 F01B 10 F01C 12 &
python3 -m http.server --bind 127.0.0.1 8671 --directory stubs/update-server &
trap 'kill $(jobs -p) 2>/dev/null' EXIT
mono $bin/IPUpgradeTool.exe
