#!/usr/bin/env bash
# Starts the example host site on this machine: PostgreSQL with a sample incident table, the
# configuration database, fastcgi-mono-server4 and nginx, all on 127.0.0.1.
# The site answers at http://127.0.0.1:${FIREQUERY_PORT:-8080}/ when this script returns.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
site="$root/stubs/Site"
port=${FIREQUERY_PORT:-8080}
run="${FIREQUERY_RUN_DIR:-/tmp/firequery}"

packages="mono-runtime mono-mcs mono-fastcgi-server4 nginx-light libmono-sqlite4.0-cil libmono-system-web4.0-cil
 libmono-system-web-services4.0-cil libmono-system-web-extensions4.0-cil libmono-system-data4.0-cil postgresql sqlite3 curl"
if ! dpkg -s $packages >/dev/null 2>&1; then
  apt-get update -q
  DEBIAN_FRONTEND=noninteractive apt-get install -y -q --no-install-recommends $packages
fi

dotnet build "$site/Site.csproj" -nologo -v q

# PostgreSQL, its role and database, and the sample incident table.
pgversion=$(ls /usr/lib/postgresql | sort -V | tail -n 1)
pg_lsclusters -h | grep -q "^$pgversion main" || pg_createcluster "$pgversion" main
pg_ctlcluster "$pgversion" main start 2>/dev/null || pg_ctlcluster "$pgversion" main status >/dev/null
psql_admin() { su postgres -c "psql -v ON_ERROR_STOP=1 -qtA $*"; }
[ "$(psql_admin "-c \"SELECT 1 FROM pg_roles WHERE rolname='firequery'\"")" = 1 ] ||
  psql_admin "-c \"CREATE ROLE firequery LOGIN PASSWORD 'firequery'\""
[ "$(psql_admin "-c \"SELECT 1 FROM pg_database WHERE datname='firequery'\"")" = 1 ] ||
  psql_admin "-c \"CREATE DATABASE firequery OWNER firequery\""
PGPASSWORD=firequery psql -h 127.0.0.1 -U firequery -d firequery -v ON_ERROR_STOP=1 -q <<'SQL'
CREATE TABLE IF NOT EXISTS incidents (
  incident_type varchar(50), station_ground varchar(50), incident_date timestamp,
  easting integer, northing integer, property_type varchar(50), casualties integer);
INSERT INTO incidents
SELECT * FROM (VALUES
  ('Fire', 'North', timestamp '2020-02-01 08:15', 451200, 207300, 'House', 0),
  ('Fire', 'South', timestamp '2020-02-03 10:00', 452800, 205100, 'Shop', 1),
  ('Flood', 'North', timestamp '2020-02-04 22:40', 450900, 208000, NULL, 0),
  ('Road Traffic Collision', 'East', timestamp '2020-02-08 17:05', 455000, 206600, 'Road', 2),
  ('Fire', 'East', timestamp '2020-02-10 13:30', 454100, 206900, 'House', 0)) AS sample
WHERE NOT EXISTS (SELECT 1 FROM incidents);
SQL

# The configuration database, from the schema that ships with the tool.
mkdir -p "$site/App_Data"
new_config=false
if [ ! -f "$site/App_Data/FireQuery.db" ]; then
  sqlite3 "$site/App_Data/FireQuery.db" < "$root/src/DatabaseFunctions/FireQueryConfiguration.sql"
  new_config=true
fi

# fastcgi-mono-server4 behind nginx; an earlier run's servers are stopped first.
mkdir -p "$run/logs"
[ -f "$run/nginx.pid" ] && kill "$(cat "$run/nginx.pid")" 2>/dev/null || true
[ -f "$run/fastcgi.pid" ] && kill "$(cat "$run/fastcgi.pid")" 2>/dev/null || true
sleep 1
cat > "$run/nginx.conf" <<CONF
pid $run/nginx.pid;
error_log $run/logs/error.log;
events {}
http {
  access_log $run/logs/access.log;
  client_body_temp_path $run/body;
  fastcgi_temp_path $run/fastcgi_temp;
  server {
    listen 127.0.0.1:$port;
    root $site;
    index Default.aspx;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_index Default.aspx;
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_param PATH_INFO "";
      fastcgi_pass 127.0.0.1:9000;
    }
  }
}
CONF
setsid fastcgi-mono-server4 /applications=/:"$site" /socket=tcp:127.0.0.1:9000 \
  > "$run/logs/fastcgi.log" 2>&1 < /dev/null & echo $! > "$run/fastcgi.pid"
nginx -c "$run/nginx.conf" -p "$run"

for _ in $(seq 1 120); do
  curl -sf -o /dev/null "http://127.0.0.1:$port/Default.aspx" && break
  sleep 2
done
curl -sf -o /dev/null "http://127.0.0.1:$port/Default.aspx"

# A new configuration database is saved through the tool with the sample table.
if $new_config; then
  curl -sf -H 'Content-Type: application/json' "http://127.0.0.1:$port/FireQueryTools.asmx/UpdateConfig" -d '{
    "connectionName": "Incidents", "incidentsTable": "incidents", "incidentTypeColumn": "incident_type",
    "attributeColumns": [{"Column": "property_type", "Selected": true}, {"Column": "casualties", "Selected": true}],
    "stationGroundColumn": "station_ground", "dateColumn": "incident_date", "dateFormat": "dd/MM/yyyy HH:mm:ss",
    "eastingColumn": "easting", "northingColumn": "northing"}' > /dev/null
fi
echo "The example site runs at http://127.0.0.1:$port/"
