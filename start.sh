#!/usr/bin/env bash
# Builds Security, starts the stand-ins of stubs/, fastcgi-mono-server4 and nginx on 127.0.0.1, and serves
# http://127.0.0.1:8080/authenticatediet.aspx until stopped. "./start.sh test" runs the tests against it, then stops.
set -eu
cd "$(dirname "$0")"
root=$PWD run=$(mktemp -d)
chmod 755 "$run"
mkdir -p logs
dotnet build src --nologo -v q
dotnet build stubs/StandIns --nologo -v q
trap 'kill $(jobs -p) 2>/dev/null; wait; rm -rf "$run"' EXIT
dotnet stubs/StandIns/bin/Debug/net10.0/StandIns.dll stubs/StandIns/data.json > >(tee logs/standins.log) &
fastcgi-mono-server4 /applications=/:"$root/src" /socket=tcp:127.0.0.1:9000 > logs/fastcgi.log 2>&1 &
cat > "$run/nginx.conf" <<CONF
daemon off;
pid $run/nginx.pid;
events {}
http {
  access_log off;
  client_body_temp_path $run;
  server {
    listen 127.0.0.1:8080;
    root $root/src;
    location ~ ^/(bin|obj|App_Data)/ { return 403; }
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_pass 127.0.0.1:9000;
    }
  }
}
CONF
nginx -p "$run" -e "$run/error.log" -c "$run/nginx.conf" &
for i in $(seq 120); do
  curl -sf http://127.0.0.1:8080/authenticatediet.aspx | grep -q '<Response>' && break
  sleep 1
done
echo "Security serves http://127.0.0.1:8080/authenticatediet.aspx"
if [ "${1:-}" = test ]; then dotnet test tests --nologo; else wait; fi
