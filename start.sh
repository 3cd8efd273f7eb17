#!/bin/sh
# Installs what it needs, builds, makes the stand-in archive in data/ where it is missing, and
# serves the application at http://127.0.0.1:8080/ (nginx in front of fastcgi-mono-server4)
# until stopped.
set -e
cd "$(dirname "$0")"
EXTRA_PACKAGES="nginx mono-fastcgi-server4" ./build.sh --no-test
mkdir -p data/conquest data/dio
[ -f data/conquest.db ] || sqlite3 data/conquest.db < stubs/conquest.sql
[ -f data/diostorage.db ] || sqlite3 data/diostorage.db < stubs/diostorage.sql
cat > data/nginx.conf <<CONF
daemon off;
pid $PWD/data/nginx.pid;
error_log stderr;
events {}
http {
    access_log off;
    server {
        listen 127.0.0.1:8080;
        root $PWD/src;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_pass 127.0.0.1:9001;
        }
    }
}
CONF
cd src
fastcgi-mono-server4 /applications=/:"$PWD" /socket=tcp:127.0.0.1:9001 &
host=$!
trap 'kill $host' EXIT INT TERM
nginx -c "$PWD/../data/nginx.conf"
