#!/usr/bin/env bash
# Stand-in for Chrome's installation on a Windows desktop: writes the installed Chromium's version
# where Mono's registry serves HKCU\Software\Google\Chrome\BLBeacon, and links Debian's
# chromedriver into the given Drivers folder as chromedriver.exe (the name the program checks) and
# chromedriver (the name Selenium starts on Linux).
# Usage: bash stubs/chrome-install.sh DRIVERS_FOLDER
set -euo pipefail
key="$HOME/.mono/registry/CurrentUser/software/google/chrome/blbeacon"
mkdir -p "$key" "$1"
printf '<values><value name="version" type="string">%s</value></values>\n' "$(chromium --version | awk '{print $2}')" > "$key/values.xml"
ln -sf /usr/bin/chromedriver "$1/chromedriver.exe"
ln -sf /usr/bin/chromedriver "$1/chromedriver"
