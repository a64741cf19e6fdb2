#!/bin/sh
# Installs (Debian's postgresql package) and starts the PostgreSQL server that the Aras server
# stand-in (stubs/Aras.IOM) keeps its items in, and gives the user postgres the password postgres.
set -e
if ! ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
fi
if ! pg_lsclusters -h | grep -q online; then
    if [ -z "$(pg_lsclusters -h)" ]; then
        pg_createcluster "$(ls /usr/lib/postgresql | sort -n | tail -1)" main
    fi
    pg_ctlcluster "$(pg_lsclusters -h | head -1 | cut -d' ' -f1)" main start
fi
su postgres -c "psql -q -c \"ALTER USER postgres PASSWORD 'postgres'\""
