#!/usr/bin/env bash
# Starts (once) a private PostgreSQL cluster for the tests on 127.0.0.1 and exports its connection string.
# Installs Debian's PostgreSQL when no server binary is present. Meant to be sourced.
PG_PORT=${PG_PORT:-55432}
PG_DATA=${PG_DATA:-/tmp/backend-pg-$PG_PORT}
if ! ls /usr/lib/postgresql/*/bin/initdb >/dev/null 2>&1; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
fi
PG_BIN=$(dirname "$(ls -d /usr/lib/postgresql/*/bin/initdb | sort -V | tail -n 1)")
id postgres >/dev/null 2>&1 || useradd -r -m postgres
run_pg() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }
if ! "$PG_BIN/pg_isready" -q -h 127.0.0.1 -p "$PG_PORT"; then
  if [ ! -f "$PG_DATA/PG_VERSION" ]; then
    mkdir -p "$PG_DATA" && { [ "$(id -u)" != 0 ] || chown postgres "$PG_DATA"; }
    run_pg "$PG_BIN/initdb" -D "$PG_DATA" -U postgres -A trust -E UTF8 >/dev/null
  fi
  run_pg "$PG_BIN/pg_ctl" -D "$PG_DATA" -l "$PG_DATA/server.log" -w \
    -o "-k /tmp -h 127.0.0.1 -p $PG_PORT -c max_connections=300 -c max_prepared_transactions=10" start >/dev/null
fi
export BACKEND_TEST_PG="Host=127.0.0.1;Port=$PG_PORT;Username=postgres;Password=postgres;Database=backend_tests;Include Error Detail=true"
