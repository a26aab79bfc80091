#!/usr/bin/env bash
# ./run.sh start | slave | test   (README.md). Settings: PORT (HTTP, 8080), FCGI_PORT (9000), SLAVE_PORT (8091).
set -euo pipefail
cd "$(dirname "$0")"
ROOT=$PWD PORT=${PORT:-8080} FCGI_PORT=${FCGI_PORT:-9000} SLAVE_PORT=${SLAVE_PORT:-8091}
PIDS=()
trap '[ ${#PIDS[@]} -eq 0 ] || kill "${PIDS[@]}" 2>/dev/null || true' EXIT
mkdir -p .run/tmp

install() {
    command -v mono && command -v pg_ctlcluster && command -v nginx && command -v fastcgi-mono-server4 && return
    apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete postgresql nginx-light mono-fastcgi-server4
} >/dev/null

database() {
    local V; V=$(ls /usr/lib/postgresql | sort -V | tail -1)
    pg_lsclusters -h | awk '{print $1,$2}' | grep -qx "$V main" || pg_createcluster "$V" main
    pg_isready -q || pg_ctlcluster "$V" main start || [ $? -eq 2 ]   # 2: already running
    for i in $(seq 30); do pg_isready -q && pg_isready -h 127.0.0.1 -q && break; sleep 1; done
    pg_isready -q || { pg_lsclusters; tail -n 20 /var/log/postgresql/postgresql-"$V"-main.log; exit 1; }
    local SQL="runuser -u postgres -- psql -v ON_ERROR_STOP=1 -tA -c"
    [ "$($SQL "SELECT 1 FROM pg_roles WHERE rolname = 'bisuit'")" = 1 ] || $SQL "CREATE ROLE bisuit LOGIN PASSWORD 'bisuit'"
    [ "$($SQL "SELECT 1 FROM pg_database WHERE datname = 'bisuit'")" = 1 ] || $SQL "CREATE DATABASE bisuit OWNER bisuit"
    PGPASSWORD=bisuit psql -h 127.0.0.1 -U bisuit -d bisuit -v ON_ERROR_STOP=1 -q -c "SET client_min_messages = warning" -f src/App_Data/BISuit.sql
}

build() {
    dotnet build -nologo -v q stubs/SlaveService/SlaveService.csproj
}

host() {
    (cd src && exec fastcgi-mono-server4 /applications=/:"$ROOT/src" /socket=tcp:127.0.0.1:"$FCGI_PORT") >.run/fastcgi.log 2>&1 &
    PIDS+=($!)
    sed "s#@ROOT@#$ROOT#g; s#@PORT@#$PORT#g; s#@FCGI_PORT@#$FCGI_PORT#g" stubs/nginx.conf >.run/nginx.conf
    nginx -c "$ROOT/.run/nginx.conf" &
    PIDS+=($!)
    for i in $(seq 60); do curl -sf -o /dev/null "http://127.0.0.1:$PORT/Default.aspx" && break; sleep 1; done
    echo "Registration page: http://127.0.0.1:$PORT/Default.aspx"
    echo "Service:           http://127.0.0.1:$PORT/ServiceAdapter.svc (WSDL: ?wsdl)"
    echo "Dashboard:         http://127.0.0.1:$PORT/myHangfire (user admin, password admin: stubs/htpasswd)"
}

slave() {
    exec mono stubs/SlaveService/bin/Debug/net48/SlaveService.exe "$SLAVE_PORT"
}

case "${1:-}" in
    start) install; database; build; host; wait ;;
    slave) install; build; slave ;;
    test)
        install; database; build; host
        slave >.run/slave.log 2>&1 &
        PIDS+=($!)
        for i in $(seq 60); do grep -q "stand-in at" .run/slave.log && break; sleep 1; done
        BISUIT_URL="http://127.0.0.1:$PORT" BISUIT_SLAVE_LOG="$ROOT/.run/slave.log" dotnet test tests -nologo ;;
    *) echo "usage: $0 start | slave | test"; exit 2 ;;
esac
