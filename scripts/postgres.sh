#!/usr/bin/env bash
# Starts a throwaway PostgreSQL on loopback, in a temporary folder, as the postgres user.
# Usage: source scripts/postgres.sh   (exports SOLDAFEN_DB and sets a trap that stops it on exit)
set -euo pipefail
if ! ls /usr/lib/postgresql/*/bin/initdb >/dev/null 2>&1; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
fi
PGBIN=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)
PGPORT=${PGPORT:-55432}
PGDATA_DIR=$(mktemp -d /tmp/soldafen-pg.XXXXXX)
chown postgres "$PGDATA_DIR"
run_pg() { if [ "$(id -u)" = 0 ]; then su postgres -s /bin/sh -c "$*"; else sh -c "$*"; fi; }
run_pg "$PGBIN/initdb -D $PGDATA_DIR/data -U postgres --auth=trust -E UTF8 >/dev/null"
run_pg "$PGBIN/pg_ctl -D $PGDATA_DIR/data -o '-h 127.0.0.1 -p $PGPORT -k $PGDATA_DIR' -l $PGDATA_DIR/log -w start >/dev/null"
stop_postgres() { run_pg "$PGBIN/pg_ctl -D $PGDATA_DIR/data -m fast stop >/dev/null" || true; rm -rf "$PGDATA_DIR"; }
trap stop_postgres EXIT
export SOLDAFEN_DB="Host=127.0.0.1;Port=$PGPORT;Username=postgres;Database=postgres"
