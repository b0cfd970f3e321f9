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
