#!/usr/bin/env bash
# Starts the portal on 127.0.0.1, each part only when it is not running yet: MariaDB with its own data folder in
# .run/ (schema and setup rows loaded when the folder is new), the back-end stand-in, fastcgi-mono-server4 and nginx.
# Builds first when nothing is built. Prints the portal's address.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
run=$root/.run
web=$root/src/PasswordReset
db_port=3385 api_port=5085 fcgi_port=9085 http_port=8085
mkdir -p "$run/nginx" "$(sed -n 's/.*pickupDirectoryLocation="\([^"]*\)".*/\1/p' "$web/Web.config")"
listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
wait_for() { for _ in $(seq 1 120); do listening "$1" && return 0; sleep 0.5; done; echo "start: port $1 did not open (see $run)" >&2; exit 1; }

api=$root/stubs/BackendApi/bin/Debug/net10.0/BackendApi.dll
[ -f "$web/bin/PasswordReset.dll" ] && [ -f "$api" ] || dotnet build "$root" -nologo -v q

if ! listening $db_port; then
    new=false
    if [ ! -d "$run/mysql" ]; then
        mariadb-install-db --no-defaults --datadir="$run/mysql" --user=root --auth-root-authentication-method=normal >"$run/mysql-install.log"
        new=true
    fi
    mariadbd --no-defaults --datadir="$run/mysql" --socket="$run/mysql.sock" --pid-file="$run/mysql.pid" --log-error="$run/mysql.log" \
        --port=$db_port --bind-address=127.0.0.1 --skip-name-resolve --user=root --sql-mode=MSSQL &
    wait_for $db_port
    if $new; then
        mariadb --socket="$run/mysql.sock" -u root -e "CREATE DATABASE dbo; CREATE USER 'portal'@'127.0.0.1' IDENTIFIED BY 'portal'; GRANT ALL ON dbo.* TO 'portal'@'127.0.0.1';"
        mariadb --socket="$run/mysql.sock" -u root dbo <"$root/db/schema.sql"
        mariadb --socket="$run/mysql.sock" -u root dbo <"$root/db/setup.sql"
    fi
fi

if ! listening $api_port; then
    [ -f "$run/directory.json" ] || echo '{}' >"$run/directory.json"
    key=$(sed -n 's/.*key="APIKey" value="\([^"]*\)".*/\1/p' "$web/Web.config")
    dotnet "$api" --urls "http://127.0.0.1:$api_port" --directory "$run/directory.json" --apikey "$key" >"$run/api.log" 2>&1 &
    wait_for $api_port
fi

if ! listening $fcgi_port; then
    fastcgi-mono-server4 "/applications=/:$web" "/socket=tcp:127.0.0.1:$fcgi_port" >"$run/fastcgi.log" 2>&1 &
    wait_for $fcgi_port
fi

if ! listening $http_port; then
    cat >"$run/nginx.conf" <<CONF
pid $run/nginx/nginx.pid;
error_log $run/nginx/error.log;
events {}
http {
    access_log off;
    client_body_temp_path $run/nginx/body;
    fastcgi_temp_path $run/nginx/fastcgi;
    proxy_temp_path $run/nginx/proxy;
    uwsgi_temp_path $run/nginx/uwsgi;
    scgi_temp_path $run/nginx/scgi;
    server {
        listen 127.0.0.1:$http_port;
        root $web;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_pass 127.0.0.1:$fcgi_port;
        }
    }
}
CONF
    nginx -p "$run/nginx" -e "$run/nginx/error.log" -c "$run/nginx.conf"
    wait_for $http_port
fi

# The first request compiles the application and its views.
curl -s -o /dev/null --retry 30 --retry-delay 2 --retry-all-errors "http://127.0.0.1:$http_port/Error/GenericError" || true
echo "The portal is at http://127.0.0.1:$http_port/"
