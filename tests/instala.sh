#!/usr/bin/env bash
# Installs the Debian packages that the tests and the example need, when any is missing.
set -euo pipefail
pacotes="mono-devel libmono-system-windows-forms4.0-cil libmono-system-web-services4.0-cil xvfb xauth openssl gcc python3-aiosmtpd"
if ! dpkg -s $pacotes >/dev/null 2>&1; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $pacotes >/dev/null
fi
