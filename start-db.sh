#!/usr/bin/env bash
# Starts a MariaDB server on 127.0.0.1:3306 with its own data folder (default /tmp/privelin-db),
# waits until it answers, loads schema.sql and creates the user of the README's PRIVELIN_MYSQL.
set -e
cd "$(dirname "$0")"
data=${1:-/tmp/privelin-db}
sock="$data/mysqld.sock"
[ -d "$data/mysql" ] || mysql_install_db --user=root --datadir="$data" >/dev/null
mariadb-admin --socket="$sock" ping >/dev/null 2>&1 ||
    (mariadbd --user=root --datadir="$data" --socket="$sock" --bind-address=127.0.0.1 --port=3306 >"$data/server.log" 2>&1 &)
for i in $(seq 60); do mariadb-admin --socket="$sock" ping >/dev/null 2>&1 && break; sleep 1; done
mariadb --socket="$sock" < schema.sql
mariadb --socket="$sock" -e "CREATE USER IF NOT EXISTS 'privelin'@'127.0.0.1' IDENTIFIED BY 'privelin';
    GRANT ALL ON calnoro_kot.* TO 'privelin'@'127.0.0.1';"
