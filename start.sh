#!/usr/bin/env bash
# Builds the module, lays out the site in site/ and serves it with Mono's FastCGI server behind
# nginx. Usage: ./start.sh [PORT [FASTCGI_PORT]]  (defaults 80 and 9000). Ctrl-C stops both.
set -euo pipefail
cd "$(dirname "$0")"
PORT=${1:-80}
FASTCGI_PORT=${2:-9000}
SITE=$PWD/site

dotnet build src -c Release -v q -nologo
npm install --no-audit --no-fund --silent
cp node_modules/jquery/dist/jquery.js node_modules/jquery-lazyload/jquery.lazyload.js "$SITE/themes/"

RUN=$(mktemp -d)
trap 'pkill -P $$; rm -rf "$RUN"; exit' EXIT INT TERM
cat > "$RUN/nginx.conf" <<CONF
daemon off;
pid $RUN/nginx.pid;
error_log $RUN/error.log;
events {}
http {
  access_log off;
  client_body_temp_path $RUN;
  server {
    listen $PORT;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_pass 127.0.0.1:$FASTCGI_PORT;
    }
  }
}
CONF
LD_LIBRARY_PATH="$SITE/bin" fastcgi-mono-server4 --applications=/files:"$SITE" --socket=tcp:127.0.0.1:$FASTCGI_PORT &
nginx -c "$RUN/nginx.conf" &
echo "Serving $SITE at http://localhost:$PORT/files/"
wait
