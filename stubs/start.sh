#!/usr/bin/env bash
# Installs what is missing and starts, on loopback, every server the library and its tests use.
# Safe to run again: a server that already answers is left alone.
set -euo pipefail
cd "$(dirname "$0")/.."

need=()
command -v pg_ctlcluster >/dev/null || need+=(postgresql)
dpkg -s python3-aiosmtpd >/dev/null 2>&1 || need+=(python3-aiosmtpd)
dpkg -s python3-pyftpdlib >/dev/null 2>&1 || need+=(python3-pyftpdlib)
if [ ${#need[@]} -gt 0 ]; then
    export DEBIAN_FRONTEND=noninteractive
    apt-get update -q && apt-get install -y -q "${need[@]}"
fi

# PostgreSQL 15: role and database obnevex/obnevex; the role may create the tests' own databases.
pg_ctlcluster 15 main start >/dev/null 2>&1 || true
for _ in $(seq 30); do pg_isready -q -h 127.0.0.1 -p 5432 && break; sleep 1; done
psql_admin() { runuser -u postgres -- psql -qtAX "$@"; }
[ "$(psql_admin -c "SELECT 1 FROM pg_roles WHERE rolname = 'obnevex'")" = 1 ] ||
    psql_admin -c "CREATE ROLE obnevex LOGIN CREATEDB PASSWORD 'obnevex'"
[ "$(psql_admin -c "SELECT 1 FROM pg_database WHERE datname = 'obnevex'")" = 1 ] ||
    psql_admin -c "CREATE DATABASE obnevex OWNER obnevex"
echo "PostgreSQL on 127.0.0.1:5432"

# The Python servers run on Debian's own python3, the one its packages install into (not pyenv's on
# PATH), detached so that they outlive this script. One that already answers on its port is kept.
answers() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
serve() { # port log command...
    local port=$1 log=$2
    shift 2
    if ! answers "$port"; then
        PYTHONUNBUFFERED=1 setsid nohup "$@" >>"$log" 2>&1 </dev/null &
    fi
    for _ in $(seq 30); do answers "$port" && return; sleep 1; done
    echo "nothing answers on 127.0.0.1:$port, see $log" >&2
    return 1
}
mkdir -p stubs/logs stubs/ftp-root

# SMTP: takes every mail and prints it to the log.
serve 2525 stubs/logs/smtp.log /usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525
echo "SMTP on 127.0.0.1:2525, mails in stubs/logs/smtp.log"

# FTP: user obnevex/obnevex, writable, files in stubs/ftp-root.
serve 2121 stubs/logs/ftp.log /usr/bin/python3 -m pyftpdlib -i 127.0.0.1 -p 2121 -w -d "$PWD/stubs/ftp-root" -u obnevex -P obnevex
echo "FTP on 127.0.0.1:2121, files in stubs/ftp-root"

# Gateways stand-in (stubs/Gateways): the SMS gateway and the payment gateway API, built first.
if ! answers 5080; then
    dotnet build stubs/Gateways -nologo -v q >stubs/logs/gateways-build.log 2>&1 ||
        { cat stubs/logs/gateways-build.log >&2; exit 1; }
fi
serve 5080 stubs/logs/gateways.log dotnet run --no-build --project stubs/Gateways
echo "Gateways stand-in (SMS, payment API) on 127.0.0.1:5080, messages in stubs/logs/gateways.log"
