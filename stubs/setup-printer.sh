#!/usr/bin/env bash
# Stand-in for the printer (a device): installs Debian's cups if missing, starts cupsd if it isn't
# running and adds one default queue, "TitaniumBlizzard", with the input slots "Cassette" and
# "Manual Feed" (drv:///sample.drv/generic.ppd), whose jobs go to /dev/null and complete.
# Mono's System.Drawing.Printing reads the installed printers and their paper sources from it.
set -euo pipefail
queue="${1:-TitaniumBlizzard}"
if ! command -v cupsd >/dev/null || ! command -v lp >/dev/null; then
    apt-get update -q
    DEBIAN_FRONTEND=noninteractive apt-get install -y -q cups cups-client
fi
if ! grep -q '^FileDevice Yes' /etc/cups/cups-files.conf; then
    echo 'FileDevice Yes' >> /etc/cups/cups-files.conf
    pkill -x cupsd || true
    sleep 1
fi
if ! lpstat -r 2>/dev/null | grep -q 'is running'; then
    cupsd
    for i in $(seq 1 30); do lpstat -r 2>/dev/null | grep -q 'is running' && break; sleep 1; done
fi
if ! lpstat -p "$queue" >/dev/null 2>&1; then
    lpadmin -p "$queue" -E -v file:/dev/null -m drv:///sample.drv/generic.ppd
fi
cupsenable "$queue"
cupsaccept "$queue"
lpadmin -d "$queue"
lpstat -d -p "$queue"
