#!/usr/bin/env bash
# Builds everything and runs all the tests: installs what the machine lacks,
# starts MariaDB on 127.0.0.1 and the PDF printer queue, runs the tests, stops what it started.
set -u
. "$(dirname "$0")/common.sh"
norrelix_setup || exit 1
trap norrelix_stop EXIT
cd "$ROOT"
export NORRELIX_TEST_DB="Server=127.0.0.1;Port=$DB_PORT;Uid=root;Pwd=;"
dotnet build NORRELIX.sln -nologo -v q || exit 1
xvfb-run -a dotnet test NORRELIX.sln --no-build -nologo 2>&1 | tee "$RUN_DIR/test.log"
status=${PIPESTATUS[0]}
passed=$(grep -Eo 'Passed: +[0-9]+' "$RUN_DIR/test.log" | awk '{s+=$2} END {print s+0}')
failed=$(grep -Eo 'Failed: +[0-9]+' "$RUN_DIR/test.log" | awk '{s+=$2} END {print s+0}')
echo "Tests: $passed passed, $failed failed"
exit $status
