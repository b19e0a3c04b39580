#!/usr/bin/env bash
# Stand-in for the GBase 8s server: starts a PostgreSQL cluster on 127.0.0.1 port 9088 (where none
# listens yet) with role gbasedbt, databases testdb and sysmaster, and GBase's catalog
# (stubs/catalog.sql) installed in template1, so every new database gets it too.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
port=9088
data=${GBASE_STANDIN_DATA:-/tmp/gbase-standin-$(md5sum "$here/catalog.sql" | cut -c1-8)}

if ! ls /usr/lib/postgresql/*/bin/initdb >/dev/null 2>&1; then
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
fi
bin=$(dirname "$(ls /usr/lib/postgresql/*/bin/initdb | sort -V | tail -n 1)")
as_postgres() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }

if as_postgres "$bin/pg_isready" -q -h 127.0.0.1 -p "$port"; then exit 0; fi

if [ ! -f "$data/PG_VERSION" ]; then
    mkdir -p "$data" && { [ "$(id -u)" != 0 ] || chown postgres "$data"; }
    as_postgres "$bin/initdb" -D "$data" -U postgres -A trust >/dev/null
    fresh=1
fi
as_postgres "$bin/pg_ctl" -D "$data" -l "$data/server.log" -w \
    -o "-c listen_addresses=127.0.0.1 -p $port -k /tmp" start >/dev/null

if [ -n "${fresh:-}" ]; then
    psql() { as_postgres "$bin/psql" -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -p "$port" -U postgres "$@"; }
    psql -d postgres -c "CREATE ROLE gbasedbt LOGIN PASSWORD '<password>'" \
        -c "ALTER ROLE gbasedbt SET search_path = \"\$user\", public, gbase, pg_catalog"
    psql -d template1 -f - -c "CREATE SCHEMA gbasedbt AUTHORIZATION gbasedbt" < "$here/catalog.sql"
    psql -d postgres -c "CREATE DATABASE testdb OWNER gbasedbt" -c "CREATE DATABASE sysmaster OWNER gbasedbt" \
        -c "ALTER ROLE gbasedbt CREATEDB"
fi
