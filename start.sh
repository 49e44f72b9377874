#!/usr/bin/env bash
# Starts the program here with its stand-ins: the SQL Server stand-in with the ERP tables on
# 127.0.0.1:1433 (database run/erp.db), the WhatsApp Web stand-in on 127.0.0.1:8080 (or, with
# AUTOMATION=WhatsAppDesktopAppium, the Appium + WhatsApp Desktop stand-in), the Chrome
# installation stand-in, and the settings pointing at them; then the program, as an ordinary user
# under Xvfb (or on $DISPLAY when one is set). The stand-ins stop when the program closes.
set -euo pipefail
cd "$(dirname "$0")"
out=src/bin/Debug/net48
dotnet build stubs/SqlServer/SqlServer.csproj
dotnet build src/WhatsAppClientApp.csproj
bash stubs/chrome-install.sh "$out/Drivers"
mkdir -p run
export APPIUM_BINARY_PATH="$PWD/stubs/appium/main.js" WHATSAPP_DESKTOP_MESSAGES="$PWD/run/whatsapp-desktop-messages.jsonl"
sed -i -e "s|\"WhatsAppWebUrl\" value=\"[^\"]*\"|\"WhatsAppWebUrl\" value=\"http://127.0.0.1:8080\"|" \
    -e "s|\"AutomationType\" value=\"[^\"]*\"|\"AutomationType\" value=\"${AUTOMATION:-WhatsAppWebBrowser}\"|" "$out/WhatsAppClientApp.exe.config"
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll 1433 run/erp.db & sql=$!
node stubs/whatsapp-web/server.js 8080 & web=$!
trap 'kill $sql $web' EXIT
run=(mono "$out/WhatsAppClientApp.exe")
[ -n "${DISPLAY:-}" ] || run=(xvfb-run -a -s "-screen 0 1024x768x24" "${run[@]}")
if [ "$(id -u)" = 0 ]; then run=(unshare --user --map-user=1000 --map-group=1000 "${run[@]}"); fi
"${run[@]}"
