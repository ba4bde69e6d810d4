#!/usr/bin/env bash
# Builds the solution and runs every test under Mono. Starts the servers that the tests need on 127.0.0.1
# (when they are installed and not already running) and stops what it started.
set -eu
cd "$(dirname "$0")"
root=$(pwd)
unset MONO_IOMAP
pids=()
cleanup() {
  for pid in "${pids[@]}"; do kill "$pid" 2>/dev/null || true; done
  # Firebird does not stop on SIGTERM: what still runs after five seconds is killed.
  for pid in "${pids[@]}"; do
    for _ in $(seq 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
    kill -9 "$pid" 2>/dev/null || true
  done
  wait 2>/dev/null || true
}
trap cleanup EXIT

dotnet build FormViewer.slnx -c Debug -nologo -v q

# --- database servers (MariaDB, Firebird) ---
# Each server is started on 127.0.0.1 when installed and not running, and given the account its adapter logs in
# with: SYSDBA and the DATABASE_PASSWORD constant in MySqlAdapter.cs / FirebirdAdapter.cs, read from the source.
adapter_password() { sed -n 's/.*const string DATABASE_PASSWORD = "\(.*\)";.*/\1/p' "001_TelranorForms/src/$1.cs"; }
port_open() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
if command -v mariadbd >/dev/null; then
  if ! mariadb-admin ping >/dev/null 2>&1; then
    mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
    mariadbd --user=mysql --bind-address=127.0.0.1 >/tmp/mariadbd.log 2>&1 &
    pids+=($!)
    for _ in $(seq 100); do mariadb-admin ping >/dev/null 2>&1 && break; sleep 0.2; done
  fi
  pw=$(adapter_password MySqlAdapter)
  mariadb -e "CREATE USER IF NOT EXISTS 'SYSDBA'@'%'; ALTER USER 'SYSDBA'@'%' IDENTIFIED BY '$pw';
    GRANT ALL ON carepoint.* TO 'SYSDBA'@'%';"
fi
# Firebird: the tests use a new database file /tmp/formviewer-firebird/forms.fdb made here on each run.
if [ -x /usr/sbin/firebird ]; then
  if ! port_open 3050; then
    setpriv --reuid=firebird --regid=firebird --init-groups /usr/sbin/firebird >/tmp/firebird.log 2>&1 &
    pids+=($!)
    for _ in $(seq 100); do port_open 3050 && break; sleep 0.2; done
  fi
  pw=$(adapter_password FirebirdAdapter)
  fbdb=/tmp/formviewer-firebird/forms.fdb
  rm -rf "${fbdb%/*}" && mkdir -p "${fbdb%/*}" && chown firebird:firebird "${fbdb%/*}"
  create="CREATE DATABASE 'localhost:$fbdb' DEFAULT CHARACTER SET UTF8;"
  if ! echo "$create" | isql-fb -q -bail -user SYSDBA -password "$pw" 2>/dev/null; then
    # SYSDBA still has the password chosen at install: set the adapter's, and keep SYSDBA.password in step.
    isc_password=$(sed -n 's/^ISC_PASSWORD="\?\([^"]*\)"\?$/\1/p' /etc/firebird/3.0/SYSDBA.password)
    echo "$create ALTER USER SYSDBA PASSWORD '$pw';" | isql-fb -q -bail -user SYSDBA -password "$isc_password"
    sed -i "s|^ISC_PASSWORD=.*|ISC_PASSWORD=\"$pw\"|" /etc/firebird/3.0/SYSDBA.password
  fi
fi

# --- TelbeVo API stand-in ---
# stubs/TelbevoApi (see its Program.cs) on a free 127.0.0.1 port; the tests read its URL and key from the environment.
telbevo_port=$(python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
export TELBEVO_API_URL="http://127.0.0.1:$telbevo_port/" TELBEVO_API_KEY="test-api-key"
mono stubs/TelbevoApi/bin/Debug/net48/TelbevoApi.exe "$telbevo_port" "$TELBEVO_API_KEY" >/tmp/telbevo-api-stand-in.log 2>&1 &
pids+=($!)
for _ in $(seq 50); do
  (exec 3<>"/dev/tcp/127.0.0.1/$telbevo_port") 2>/dev/null && break
  sleep 0.2
done

out=tests/FormViewer.Tests/bin/Debug/net48
runner=$(ls -d ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48)/xunit.console.exe
status=0
# A home of its own keeps Mono's emulated registry (HKCU) out of the user's.
HOME=$(mktemp -d) mono "$runner" "$out/FormViewer.Tests.dll" -parallel none -xml "$out/results.xml" "$@" || status=$?
python3 - "$out/results.xml" <<'PY' || true
import sys, xml.etree.ElementTree as ET
a = ET.parse(sys.argv[1]).getroot().find('assembly')
print('%s passed, %s failed, %s skipped' % (a.get('passed'), int(a.get('failed')) + int(a.get('errors')), a.get('skipped')))
PY
exit $status
