#!/usr/bin/env bash
# Starts the till (004): shared setup (packages, MariaDB on 127.0.0.1:3306 where root logs in over
# TCP without a password, PDF queue), a display, the build, the serial receipt printer stand-in
# (stubs/serial-receipt-printer), then the till under Mono. Stops what it started on exit.
# The till works on the shop database the Back Office makes (scripts/start-backoffice.sh). On a
# machine without settings the till opens its first-run wizard and then POS Settings; on a Mixed
# machine whose Back Office is set up it uses the settings the Back Office saved. The settings
# live under Mono's common application data folder, /usr/share/PrinoRia (Config/pos-db.json,
# Config/machine-profile.txt, POS/dbconfig.txt).
# The serial printer stand-in offers the port POS_SERIAL_PORT (default /dev/ttyUSBnxprn0) for
# "SerialReceiptPrinter" in POS Settings > Receipt Output; its receipts and drawer pulses land in
# .run/serial-receipt-printer/.
set -u
. "$(dirname "$0")/common.sh"
norrelix_setup || exit 1
trap norrelix_stop EXIT
norrelix_display
cd "$ROOT"
dotnet build 004_NORRELIXPos/NORRELIXPos.csproj -v q -nologo || exit 1

serial_dir="$RUN_DIR/serial-receipt-printer"
mkdir -p "$serial_dir"
command -v gcc >/dev/null || apt-get install -y -qq gcc libc6-dev >/dev/null
gcc -shared -fPIC -O2 -o "$serial_dir/ptyserial.so" stubs/serial-receipt-printer/ptyserial.c -ldl || exit 1
py=python3; [ -x /usr/bin/python3 ] && py=/usr/bin/python3
"$py" stubs/serial-receipt-printer/serial_receipt_printer.py --link "${POS_SERIAL_PORT:-/dev/ttyUSBnxprn0}" \
  --out "$serial_dir/receipts" &
STARTED_PIDS+=($!)

LD_PRELOAD="$serial_dir/ptyserial.so" mono 004_NORRELIXPos/bin/Debug/NORRELIXPos.exe "$@"
