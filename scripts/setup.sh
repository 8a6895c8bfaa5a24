#!/bin/bash
# Installs and starts what a run needs: Mono, Xvfb, fonts, CUPS with cups-pdf and the printer queues.
# Idempotent; run as root with no standard input.
set -e
export DEBIAN_FRONTEND=noninteractive
PKGS="mono-devel xvfb xauth libgdiplus fonts-wqy-microhei cups cups-pdf cups-client cups-bsd libcups2-dev gcc xdotool"
if ! dpkg -s $PKGS >/dev/null 2>&1; then
  apt-get update -q
  apt-get install -y -q --no-install-recommends $PKGS
fi
if ! lpstat -r 2>/dev/null | grep -q "is running"; then
  (cupsd || /usr/sbin/cupsd) >/dev/null 2>&1 || true
  for i in $(seq 1 30); do lpstat -r 2>/dev/null | grep -q "is running" && break; sleep 0.5; done
fi
PPD=/usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd
[ -f "$PPD" ] || PPD=$(ls /usr/share/ppd/cups-pdf/*.ppd | head -1)
for q in Photo-A Photo-B Label; do
  lpstat -p "$q" >/dev/null 2>&1 || lpadmin -p "$q" -E -v cups-pdf:/ -P "$PPD"
done
