#!/usr/bin/env bash
# Builds the program, its stand-ins and the tests, then runs the tests under Mono and Xvfb as an
# ordinary user (Chromium refuses to run as root).
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build stubs/SqlServer/SqlServer.csproj
dotnet build tests/WhatsAppClientApp.Tests.csproj
out=tests/bin/Debug/net48
bash stubs/chrome-install.sh "$out/Drivers"
run=(xvfb-run -a -s "-screen 0 1024x768x24" mono "$out/xunit.console.exe" "$out/WhatsAppClientApp.Tests.dll")
if [ "$(id -u)" = 0 ]; then run=(unshare --user --map-user=1000 --map-group=1000 "${run[@]}"); fi
status=0
"${run[@]}" || status=$?
# A failed test may leave its browser behind.
pkill -f "$PWD/$out/Drivers/chromedriver" || true
pkill -f -- "--user-data-dir=${TMPDIR:-/tmp}/profile-" || true
exit $status
