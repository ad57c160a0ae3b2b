#!/usr/bin/env bash
# Builds both search services and the SQL Server stand-in, then starts PostgreSQL with the search
# procedure, the stand-in, fastcgi-mono-server4 (both applications) and nginx on 127.0.0.1:$PORT.
#   ./run.sh       serves until stopped (Ctrl-C)
#   ./run.sh test  runs the tests against the running services, then stops them
set -euo pipefail
cd "$(dirname "$0")"
PORT=${PORT:-8080}
FASTCGI_PORT=${FASTCGI_PORT:-9000}
export TDS_PORT=${TDS_PORT:-14330}
export PG_CONNECTION=${PG_CONNECTION:-"Host=127.0.0.1;Username=maps;Password=maps;Database=maps"}
RUN=$(mktemp -d)
pids=()
cluster=$(pg_lsclusters --no-header | awk 'NR==1 {print $1, $2}')
started_cluster=

stop() {
    kill "${pids[@]}" 2>/dev/null || true
    wait 2>/dev/null || true
    [ -z "$started_cluster" ] || pg_ctlcluster $cluster stop
    rm -rf "$RUN"
}
trap stop EXIT

wait_for_port() {
    for _ in $(seq 60); do
        (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0
        sleep 1
    done
    echo "nothing listens on port $1; logs in $RUN" >&2
    cat "$RUN"/*.log >&2
    return 1
}

for project in 001_Maps stubs/SqlServer 002_Maps; do
    dotnet build "$project" -nologo -v q
done

if ! pg_ctlcluster $cluster status >/dev/null; then
    pg_ctlcluster $cluster start
    started_cluster=1
fi
su postgres -c "psql -q -v ON_ERROR_STOP=1" <<'SQL'
SELECT 'CREATE ROLE maps LOGIN PASSWORD ''maps''' WHERE NOT EXISTS (SELECT FROM pg_roles WHERE rolname = 'maps') \gexec
SELECT 'CREATE DATABASE maps OWNER maps' WHERE NOT EXISTS (SELECT FROM pg_database WHERE datname = 'maps') \gexec
SQL
PGPASSWORD=maps PGOPTIONS='-c client_min_messages=warning' psql -h 127.0.0.1 -U maps -d maps -q -v ON_ERROR_STOP=1 -f db/schema.sql

dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll > "$RUN/stand-in.log" 2>&1 &
pids+=($!)
wait_for_port "$TDS_PORT"

fastcgi-mono-server4 "/applications=/Internet:$PWD/001_Maps/src/Internet,/GISmo3:$PWD/002_Maps/src/GISmo3" \
    "/socket=tcp:127.0.0.1:$FASTCGI_PORT" > "$RUN/fastcgi.log" 2>&1 &
pids+=($!)
sed -e "s#@RUN@#$RUN#g; s#@PORT@#$PORT#; s#@FASTCGI_PORT@#$FASTCGI_PORT#" conf/nginx.conf > "$RUN/nginx.conf"
nginx -c "$RUN/nginx.conf" -p "$RUN" &
pids+=($!)
wait_for_port "$FASTCGI_PORT"
wait_for_port "$PORT"

if [ "${1:-}" = test ]; then
    SEARCH_URL="http://127.0.0.1:$PORT" dotnet test tests/Search.Tests -nologo
else
    echo "Serving http://127.0.0.1:$PORT/Internet/ViewerWebServices/Search.ashx and http://127.0.0.1:$PORT/GISmo3/ViewerServices/Search.ashx"
    wait
fi
