#!/bin/bash
# Starts a throw-away PostgreSQL server on localhost:${PGPORT:-55432} with its data under
# ${PGDATA_DIR:-/tmp/devicemanagement-pg}, and creates the database "devicemanagement".
# The server runs as the "postgres" user (initdb refuses root); App.config points at it.
set -e
PORT=${PGPORT:-55432}
DIR=${PGDATA_DIR:-/tmp/devicemanagement-pg}
id postgres >/dev/null 2>&1 || useradd -r -m postgres
if [ ! -f "$DIR/PG_VERSION" ]; then
  rm -rf "$DIR"; mkdir -p "$DIR"; chown postgres "$DIR"
  su postgres -c "initdb -D '$DIR' -U postgres --auth=trust" >/dev/null
fi
# A server counts as running only when it answers; lock files left by an ended run go.
if ! psql -h localhost -p "$PORT" -U postgres -tc "SELECT 1" >/dev/null 2>&1; then
  rm -f "$DIR/postmaster.pid" "/tmp/.s.PGSQL.$PORT.lock"
  su postgres -c "pg_ctl -D '$DIR' -o '-p $PORT -k /tmp -c listen_addresses=localhost' -l '$DIR/server.log' -w start" >/dev/null
fi
psql -h localhost -p "$PORT" -U postgres -tc "SELECT 1 FROM pg_database WHERE datname='devicemanagement'" | grep -q 1 \
  || psql -h localhost -p "$PORT" -U postgres -qc "CREATE DATABASE devicemanagement"
echo "PostgreSQL on localhost:$PORT, database devicemanagement"
