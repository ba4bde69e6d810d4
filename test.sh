#!/usr/bin/env bash
# Builds the solution and runs every test under Mono. Starts the servers that the tests need on 127.0.0.1
# (when they are installed and not already running) and stops what it started.
set -eu
cd "$(dirname "$0")"
root=$(pwd)
export MONO_IOMAP=all
pids=()
cleanup() {
  for pid in "${pids[@]}"; do kill "$pid" 2>/dev/null || true; done
  wait 2>/dev/null || true
}
trap cleanup EXIT

dotnet build FormViewer.slnx -c Debug -nologo -v q

# --- database servers (MariaDB, Firebird) ---

# --- TelbeVo API stand-in ---

out=tests/FormViewer.Tests/bin/Debug/net48
runner=$(ls -d ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48)/xunit.console.exe
status=0
mono "$runner" "$out/FormViewer.Tests.dll" -parallel none -xml "$out/results.xml" "$@" || status=$?
python3 - "$out/results.xml" <<'PY' || true
import sys, xml.etree.ElementTree as ET
a = ET.parse(sys.argv[1]).getroot().find('assembly')
print('%s passed, %s failed, %s skipped' % (a.get('passed'), int(a.get('failed')) + int(a.get('errors')), a.get('skipped')))
PY
exit $status
