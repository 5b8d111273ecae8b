#!/usr/bin/env bash
# ./run.sh       PostgreSQL, the coin-market stand-in (stubs/) and the API on http://127.0.0.1:5000
# ./run.sh test  the same services, then the tests
# FRESH=1 drops the database first, so that it starts again from src/CryptoDataModel/schema.sql
set -euo pipefail
cd "$(dirname "$0")"

[ -x /usr/lib/postgresql/15/bin/postgres ] || { apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql; }
# a machine restored from an image taken while the cluster ran keeps its socket lock, which blocks the start
pg_lsclusters -h 15 main | grep -q online || { rm -f /var/run/postgresql/.s.PGSQL.5432.lock; pg_ctlcluster 15 main start; }
pg() { su postgres -c "psql -qtAc \"$1\""; }
[ -z "${FRESH:-}" ] || pg "DROP DATABASE IF EXISTS crypto WITH (FORCE)"
[ -n "$(pg "SELECT 1 FROM pg_roles WHERE rolname = 'crypto'")" ] || pg "CREATE ROLE crypto LOGIN PASSWORD 'crypto'"
if [ -z "$(pg "SELECT 1 FROM pg_database WHERE datname = 'crypto'")" ]; then
    pg "CREATE DATABASE crypto OWNER crypto"
    PGPASSWORD=crypto psql -q -h 127.0.0.1 -U crypto -d crypto -v ON_ERROR_STOP=1 -f src/CryptoDataModel/schema.sql
fi

export CoinMarketUrl="http://127.0.0.1:8321/v1/ticker/?convert=aud&limit=100"
python3 stubs/coinmarket.py 8321 &
trap 'kill $!' EXIT

if [ "${1:-}" = test ]; then
    dotnet test tests
else
    dotnet run --project src --urls http://127.0.0.1:5000
fi
