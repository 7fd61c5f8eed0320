#!/usr/bin/env bash
# Starts PostgreSQL 15 where it is down (installing it with apt-get where it is missing), recreates
# the role and an empty database, and loads the schema and functions of db/. Run as root.
set -euo pipefail
cd "$(dirname "$0")"

if ! pg_lsclusters 2>/dev/null | grep -q '^15 \+main'; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql-15
fi
pg_ctlcluster 15 main status >/dev/null || pg_ctlcluster 15 main start

PGOPTIONS='-c client_min_messages=warning' runuser -u postgres -- psql -q -v ON_ERROR_STOP=1 <<'SQL'
DROP DATABASE IF EXISTS eis WITH (FORCE);
DROP ROLE IF EXISTS eis;
CREATE ROLE eis LOGIN PASSWORD 'eis';
CREATE DATABASE eis OWNER eis;
SQL
PGPASSWORD=eis psql -q -v ON_ERROR_STOP=1 -h localhost -U eis -d eis -f schema.sql -f functions.sql
