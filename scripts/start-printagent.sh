#!/usr/bin/env bash
# Starts the print agent (001): shared setup (packages, MariaDB, PDF queue), a display, the build,
# the stand-in for the web site's print-agent API (stubs/print-agent-api) on 127.0.0.1, then the
# agent under Mono. Stops what it started on exit.
# The stand-in listens on PRINT_AGENT_API_PORT (default 8088); extra options for it (e.g.
# --db-name shop --db-user root) can be given in PRINT_AGENT_API_ARGS.
set -u
. "$(dirname "$0")/common.sh"
norrelix_setup || exit 1
trap norrelix_stop EXIT
norrelix_display
cd "$ROOT"
dotnet build 001_NORRELIXPrintAgent/NORRELIXPrintAgent.csproj -v q -nologo || exit 1
# Settings' Save writes the start-with-Windows value under HKCU ...\CurrentVersion\Run, which a
# Windows machine has; Mono's registry needs the folder to exist.
mkdir -p "$HOME/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/run"
# Debian's python3-pymysql belongs to /usr/bin/python3, which another python3 on PATH may not see.
py=python3; "$py" -c 'import pymysql' 2>/dev/null || py=/usr/bin/python3
"$py" stubs/print-agent-api/print_agent_api.py --host 127.0.0.1 --port "${PRINT_AGENT_API_PORT:-8088}" \
  ${PRINT_AGENT_API_ARGS:-} &
STARTED_PIDS+=($!)
mono 001_NORRELIXPrintAgent/bin/Debug/NORRELIXPrintAgent.exe "$@"
