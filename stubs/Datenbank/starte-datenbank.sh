#!/usr/bin/env bash
# Stand-in for the host's SQL Server: starts PostgreSQL in its own folder on 127.0.0.1 and, when it
# is missing, creates the database "erechnung" with schema.sql and beispieldaten.sql.
# Runs the server as the postgres user when started as root.
set -euo pipefail
hier=$(cd "$(dirname "$0")" && pwd)
ordner=${ERECHNUNG_DB_ORDNER:-/tmp/erechnung-datenbank}
port=${ERECHNUNG_DB_PORT:-5433}
bin=$(ls -d /usr/lib/postgresql/*/bin 2>/dev/null | sort -V | tail -n 1)
[ -n "$bin" ] || { echo "PostgreSQL fehlt: apt-get install postgresql" >&2; exit 1; }
als_postgres() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }

if [ ! -f "$ordner/PG_VERSION" ]; then
  mkdir -p "$ordner"
  [ "$(id -u)" != 0 ] || chown postgres "$ordner"
  als_postgres "$bin/initdb" -D "$ordner" -U postgres --auth=trust -E UTF8 --locale=C.UTF-8 >/dev/null
fi
if ! als_postgres "$bin/pg_ctl" -D "$ordner" status >/dev/null 2>&1; then
  als_postgres "$bin/pg_ctl" -D "$ordner" -l "$ordner/server.log" -w \
    -o "-p $port -k $ordner -c listen_addresses=127.0.0.1" start >/dev/null
fi
psql() { "$bin/psql" -h 127.0.0.1 -p "$port" -U postgres -v ON_ERROR_STOP=1 -q "$@"; }
if [ -z "$(psql -tAc "SELECT 1 FROM pg_database WHERE datname = 'erechnung'")" ]; then
  psql -c "CREATE DATABASE erechnung"
  psql -d erechnung -f "$hier/schema.sql" -f "$hier/beispieldaten.sql"
fi
echo "Datenbank erechnung läuft auf 127.0.0.1:$port"
