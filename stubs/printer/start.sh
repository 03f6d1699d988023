#!/bin/sh
# Stands in for the label printer (a device): sets up a CUPS queue named like the supported
# printer (default XP-365B) whose backend (./labelprinter) writes each job to a folder, and
# starts cupsd if it is not running. Run as root; safe to run again.
#   LABEL_PRINTER_NAME  queue name          (default XP-365B)
#   LABEL_PRINTER_OUT   folder jobs land in (default /tmp/label-printer); each job becomes
#                       QUEUE-JOBID.prn (its bytes) and QUEUE-JOBID.meta (title, user, ...)
# Needs Debian's cups-daemon and cups-client.
set -eu
name=${LABEL_PRINTER_NAME:-XP-365B}
out=${LABEL_PRINTER_OUT:-/tmp/label-printer}
backends=/usr/lib/cups/backend
here=$(cd "$(dirname "$0")" && pwd)
export LC_ALL=C

[ "$(id -u)" = 0 ] || { echo "start.sh: run as root (installs a CUPS backend and a queue)" >&2; exit 1; }
case $out in /*) ;; *) echo "start.sh: LABEL_PRINTER_OUT must be an absolute path" >&2; exit 1 ;; esac
case $out in *[!A-Za-z0-9/._-]*) echo "start.sh: LABEL_PRINTER_OUT may hold only letters, digits, / . _ -" >&2; exit 1 ;; esac

# The backend runs as CUPS's unprivileged user (mode 0755), so that user owns the folder.
install -m 0755 "$here/labelprinter" "$backends/labelprinter"
user=$(sed -n 's/^[[:space:]]*User[[:space:]]\{1,\}\([^[:space:]]*\).*/\1/p' /etc/cups/cups-files.conf 2>/dev/null | tail -n 1)
user=${user:-lp}
mkdir -p "$out"
chown "$user:" "$out"
chmod 0755 "$out"

running() { lpstat -r 2>/dev/null | grep -q 'scheduler is running'; }
if ! running; then
    cupsd
    i=0
    until running; do
        i=$((i + 1))
        [ $i -le 100 ] || { echo "start.sh: cupsd did not come up; see /var/log/cups/error_log" >&2; exit 1; }
        sleep 0.1
    done
fi

# No -m: a queue without a driver is raw, so the backend gets the job's bytes unchanged.
lpadmin -p "$name" -v "labelprinter:$out" -D "Label printer stand-in" -o printer-is-shared=false -E
cupsenable "$name"
cupsaccept "$name"
echo "Label printer $name is ready; its jobs land in $out"
