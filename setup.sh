#!/usr/bin/env bash
# Installs, once per machine, what DradeVio's build, tests and start need from Debian.
set -euo pipefail
wanted=(mono-devel xvfb xauth chromium cups-client xdg-utils file fonts-dejavu-core poppler-utils)
command -v npm >/dev/null || wanted+=(nodejs npm)
missing=()
for package in "${wanted[@]}"; do
  dpkg-query -W -f='${Status}' "$package" 2>/dev/null | grep -q "install ok installed" || missing+=("$package")
done
if [ ${#missing[@]} -ne 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq --no-install-recommends "${missing[@]}"
fi
