#!/usr/bin/env bash
# Installs PostgreSQL and the fonts the PDF reports use where they are missing, starts it on 127.0.0.1:5432 and sets the password
# that appsettings.json names for the postgres user.
set -euo pipefail
if ! ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql
fi
if [ ! -d /usr/share/fonts/truetype/dejavu ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y fonts-dejavu-core
fi
version=$(ls /usr/lib/postgresql | sort -n | tail -1)
if ! pg_lsclusters -h | grep -q "^$version main"; then
    pg_createcluster "$version" main
fi
if ! pg_lsclusters -h | grep -q "^$version main .* online"; then
    pg_ctlcluster "$version" main start
fi
su postgres -c "psql -q -c \"ALTER USER postgres PASSWORD 'postgres';\""
