#!/usr/bin/env bash
# Shared setup for the test and start commands: packages, a MariaDB of our own on
# 127.0.0.1, the CUPS-PDF printer queue named PDF, and a display.
# Source it; call norrelix_setup, and norrelix_stop when done (it stops what it started).
ROOT="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
RUN_DIR="$ROOT/.run"
DB_PORT="${NORRELIX_DB_PORT:-3306}"
DB_DIR="$RUN_DIR/mariadb"
DB_SOCK="$RUN_DIR/mariadb.sock"
export MONO_IOMAP=all
STARTED_PIDS=()

norrelix_packages() {
  local need=()
  command -v mono >/dev/null || need+=(mono-complete)
  command -v mono-service >/dev/null || need+=(mono-complete)
  command -v mariadbd >/dev/null || need+=(mariadb-server)
  command -v mariadb-dump >/dev/null || need+=(mariadb-client)
  command -v xvfb-run >/dev/null || need+=(xvfb xauth)
  command -v cupsd >/dev/null || need+=(cups cups-client)
  [ -e /usr/lib/cups/backend/cups-pdf ] || need+=(printer-driver-cups-pdf)
  command -v vsftpd >/dev/null || need+=(vsftpd)
  command -v openssl >/dev/null || need+=(openssl)
  command -v python3 >/dev/null || need+=(python3)
  command -v gcc >/dev/null || need+=(gcc libc6-dev)
  command -v pdftotext >/dev/null || need+=(poppler-utils)
  /usr/bin/python3 -c 'import pymysql' 2>/dev/null || need+=(python3-pymysql)
  command -v dotnet >/dev/null || { echo "dotnet SDK is required" >&2; return 1; }
  if [ ${#need[@]} -gt 0 ]; then
    echo "Installing: ${need[*]}"
    export DEBIAN_FRONTEND=noninteractive
    apt-get update -qq && apt-get install -y -qq "${need[@]}" >/dev/null
  fi
}

norrelix_db() {
  mkdir -p "$RUN_DIR"
  if mariadb -h127.0.0.1 -P"$DB_PORT" -uroot -e 'select 1' >/dev/null 2>&1; then return 0; fi
  if [ ! -d "$DB_DIR/mysql" ]; then
    mariadb-install-db --no-defaults --user=root --datadir="$DB_DIR" \
      --auth-root-authentication-method=normal >/dev/null
  fi
  mariadbd --no-defaults --user=root --datadir="$DB_DIR" --socket="$DB_SOCK" \
    --port="$DB_PORT" --bind-address=127.0.0.1 --skip-name-resolve \
    --pid-file="$RUN_DIR/mariadb.pid" --log-error="$RUN_DIR/mariadb.err" &
  STARTED_PIDS+=($!)
  for _ in $(seq 1 60); do
    mariadb --socket="$DB_SOCK" -uroot -e 'select 1' >/dev/null 2>&1 && break
    sleep 0.5
  done
  # root logs in over TCP from this machine without a password, so that the
  # programs' own first-run setup can create the database and its login.
  mariadb --socket="$DB_SOCK" -uroot -e "CREATE USER IF NOT EXISTS 'root'@'127.0.0.1' IDENTIFIED BY '';
    GRANT ALL PRIVILEGES ON *.* TO 'root'@'127.0.0.1' WITH GRANT OPTION; FLUSH PRIVILEGES;"
}

norrelix_printer() {
  if ! lpstat -r 2>/dev/null | grep -q "is running"; then
    /usr/sbin/cupsd -f >/dev/null 2>&1 &
    STARTED_PIDS+=($!)
    for _ in $(seq 1 20); do lpstat -r 2>/dev/null | grep -q "is running" && break; sleep 0.5; done
  fi
  if ! lpstat -p PDF >/dev/null 2>&1; then
    local ppd
    ppd=$(ls /usr/share/ppd/cups-pdf/*.ppd 2>/dev/null | head -n 1)
    lpadmin -p PDF -v cups-pdf:/ -E ${ppd:+-P "$ppd"}
  fi
  # one PDF file per job (cups-pdf otherwise reuses the title, so each page overwrites the last)
  if ! grep -q '^Label 1' /etc/cups/cups-pdf.conf 2>/dev/null; then
    echo 'Label 1' >> /etc/cups/cups-pdf.conf
  fi
  cupsenable PDF 2>/dev/null; cupsaccept PDF 2>/dev/null
  lpadmin -d PDF >/dev/null 2>&1 || true
}

norrelix_display() {
  if [ -z "${DISPLAY:-}" ]; then
    local n=97
    while [ -e "/tmp/.X11-unix/X$n" ]; do n=$((n+1)); done
    Xvfb ":$n" -screen 0 1366x768x24 >/dev/null 2>&1 &
    STARTED_PIDS+=($!)
    export DISPLAY=":$n"
    sleep 1
  fi
}

norrelix_setup() {
  norrelix_packages && norrelix_db && norrelix_printer
}

norrelix_stop() {
  local p
  for p in "${STARTED_PIDS[@]}"; do kill "$p" 2>/dev/null; done
  for p in "${STARTED_PIDS[@]}"; do wait "$p" 2>/dev/null; done
  STARTED_PIDS=()
}
