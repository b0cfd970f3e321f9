#!/usr/bin/env bash
# Installs what is missing and starts, on loopback, every server the library and its tests use.
# Safe to run again: a server that already answers is left alone.
set -euo pipefail
cd "$(dirname "$0")/.."

need=()
command -v pg_ctlcluster >/dev/null || need+=(postgresql)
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

# Gateways stand-in (stubs/Gateways): the SMS gateway and the payment gateway API on 127.0.0.1:5080.
gateways_up() { (exec 3<>/dev/tcp/127.0.0.1/5080) 2>/dev/null; }
if ! gateways_up; then
    mkdir -p stubs/logs
    dotnet build stubs/Gateways -nologo -v q >stubs/logs/gateways-build.log 2>&1 ||
        { cat stubs/logs/gateways-build.log >&2; exit 1; }
    setsid nohup dotnet run --no-build --project stubs/Gateways >stubs/logs/gateways.log 2>&1 </dev/null &
    for _ in $(seq 60); do gateways_up && break; sleep 1; done
    gateways_up || { echo "The gateways stand-in did not start: see stubs/logs/gateways.log" >&2; exit 1; }
fi
echo "Gateways stand-in (SMS, payment API) on 127.0.0.1:5080"
