#!/usr/bin/env bash
# Starts the Back Office (003): shared setup (packages, MariaDB on 127.0.0.1:3306 where root logs
# in over TCP without a password, PDF queue), a display, the build, then the Back Office under Mono.
# On a machine without settings the program's own first run leads through the first-run wizard and
# the database settings, and creates the database and its login itself. Stops what it started on exit.
# The settings live under Mono's common application data folder: /usr/share/PrinoRia
# (Config/service-db.json, Config/machine-profile.txt, BackOffice/dbconfig.txt); removing that
# folder gives a clean machine again.
set -u
. "$(dirname "$0")/common.sh"
norrelix_setup || exit 1
trap norrelix_stop EXIT
norrelix_display
cd "$ROOT"
dotnet build 003_NORRELIXBackOffice/NORRELIXBackOffice.csproj -v q -nologo || exit 1
# Mono's save dialogs (the exports) offer the Desktop folder, which a Windows profile has, and reopen
# there once it is used; they refuse to save into a folder that does not exist.
mkdir -p "$HOME/Desktop"
mono 003_NORRELIXBackOffice/bin/Debug/NORRELIX.BackOffice.exe "$@"
