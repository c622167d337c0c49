#!/usr/bin/env bash
# Installs PostgreSQL from Debian's packages when it is absent, starts its clusters
# and gives the postgres role the password that the tests and the example use.
set -euo pipefail
sudo=""
[ "$(id -u)" -eq 0 ] || sudo="sudo"

if ! compgen -G "/usr/lib/postgresql/*/bin/postgres" >/dev/null; then
    $sudo apt-get update
    $sudo env DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql
fi

if [ -z "$(pg_lsclusters -h)" ]; then
    $sudo pg_createcluster "$(ls /usr/lib/postgresql | sort -V | tail -n 1)" main
fi

pg_lsclusters -h | while read -r version cluster port status rest; do
    [ "$status" = "online" ] || $sudo pg_ctlcluster "$version" "$cluster" start
done

$sudo su postgres -c "psql -q -c \"alter role postgres password 'postgres'\""
