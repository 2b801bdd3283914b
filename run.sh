#!/usr/bin/env bash
# ./run.sh start  installs what is missing, starts PostgreSQL (keeping the database), builds and
#                 serves the site on http://127.0.0.1:8080 until stopped.
# ./run.sh test   the same on a fresh database, then runs the tests in tests/ and stops what it started.
set -euo pipefail
cd "$(dirname "$0")"
root=$PWD
mode=${1:-start}

need=()
command -v mono >/dev/null || need+=(mono-devel)
command -v fastcgi-mono-server4 >/dev/null || need+=(mono-fastcgi-server4)
[ -d /usr/lib/mono/gac/Microsoft.Web.Infrastructure ] || need+=(libmono-microsoft-web-infrastructure1.0-cil)
command -v nginx >/dev/null || need+=(nginx-light)
ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1 || need+=(postgresql)
if [ ${#need[@]} -gt 0 ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi

version=$(ls /etc/postgresql | sort -n | tail -1)
pg_ctlcluster "$version" main status >/dev/null 2>&1 || pg_ctlcluster "$version" main start
pg() { runuser -u postgres -- psql -v ON_ERROR_STOP=1 -qAt "$@"; }
pg -c "SELECT 1 FROM pg_roles WHERE rolname = 'zenridex'" | grep -q 1 || pg -c "CREATE ROLE zenridex LOGIN PASSWORD 'zenridex'"
[ "$mode" = test ] && pg -c "DROP DATABASE IF EXISTS zenridex WITH (FORCE)"
if ! pg -c "SELECT 1 FROM pg_database WHERE datname = 'zenridex'" | grep -q 1; then
    pg -c "CREATE DATABASE zenridex OWNER zenridex"
    PGPASSWORD=zenridex psql -h 127.0.0.1 -U zenridex -d zenridex -v ON_ERROR_STOP=1 -q -f src/App_Data/schema.sql
fi

dotnet build src/zenridex.csproj -nologo -v q

mkdir -p .run/tmp
stop() { kill $(cat .run/*.pid 2>/dev/null) 2>/dev/null || true; }
trap stop EXIT
fastcgi-mono-server4 /applications=/:"$root/src" /socket=tcp:127.0.0.1:9000 >.run/fastcgi.log 2>&1 &
echo $! >.run/fastcgi.pid
nginx -p "$root/.run" -c "$root/nginx.conf" -g 'daemon off;' &
echo $! >.run/nginx.pid
for i in $(seq 120); do
    curl -sf -o /dev/null http://127.0.0.1:8080/Home/About && break
    sleep 1
done
echo "serving http://127.0.0.1:8080/"

if [ "$mode" = test ]; then
    ZENRIDEX_URL=http://127.0.0.1:8080/ dotnet test tests/ -nologo
else
    wait
fi
