#!/usr/bin/env bash
# Stand-in for the CM database server: starts a local PostgreSQL server on 127.0.0.1 and creates the
# login, the database and the tables of cm-database.sql. Safe to run again while it is up.
# Settings: CM_DB_PORT (5433), CM_DB_NAME (cm), CM_DB_USER (cmuser), CM_DB_PASSWORD (cmpassword),
# CM_DB_DATA (the data folder: stubs/.pgdata, or /tmp/cm-database-PORT where the postgres user cannot
# reach this folder).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
port=${CM_DB_PORT:-5433}
name=${CM_DB_NAME:-cm}
user=${CM_DB_USER:-cmuser}
password=${CM_DB_PASSWORD:-cmpassword}
data=${CM_DB_DATA:-$here/.pgdata}
bin=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)

# PostgreSQL refuses to run as root: then its own user runs it.
run() {
    if [ "$(id -u)" = 0 ]; then (cd / && runuser -u postgres -- "$@"); else "$@"; fi
}

if [ -z "${CM_DB_DATA:-}" ] && [ "$(id -u)" = 0 ] && ! run test -x "$here"; then
    data=/tmp/cm-database-$port
fi
if [ ! -s "$data/PG_VERSION" ]; then
    mkdir -p "$data"
    if [ "$(id -u)" = 0 ]; then chown postgres: "$data"; fi
    run "$bin/initdb" -D "$data" -U postgres --auth-local=trust --auth-host=scram-sha-256 >/dev/null
fi
if ! run "$bin/pg_ctl" -D "$data" status >/dev/null; then
    run "$bin/pg_ctl" -D "$data" -w -l "$data/server.log" -o "-p $port -h 127.0.0.1 -k '$data'" start >/dev/null
fi

psql() {
    run "$bin/psql" -h "$data" -p "$port" -v ON_ERROR_STOP=1 -q "$@"
}
psql -U postgres -d postgres -v user="$user" -v password="$password" -v name="$name" <<'SQL'
SELECT format('CREATE ROLE %I LOGIN PASSWORD %L', :'user', :'password')
 WHERE NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname = :'user') \gexec
SELECT format('CREATE DATABASE %I OWNER %I', :'name', :'user')
 WHERE NOT EXISTS (SELECT 1 FROM pg_database WHERE datname = :'name') \gexec
SQL
psql -U "$user" -d "$name" -f - < "$here/cm-database.sql"
echo "CM database '$name' is up on 127.0.0.1:$port (login $user)."
