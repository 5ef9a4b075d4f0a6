#!/usr/bin/env bash
# Prepara esta máquina para las pruebas y el ejemplo: instala con apt-get lo que falte (mariadb-server, y libgdiplus
# para el AutoFit de EPPlus), arranca MariaDB en 127.0.0.1:3307 con sus datos en .mariadb/, crea la base telnotra
# con su usuario y carga src/Reportes.sql. Se puede correr de nuevo con el servidor arriba.
set -euo pipefail
cd "$(dirname "$0")/.."
faltan=""
command -v mariadbd >/dev/null || faltan="mariadb-server"
ldconfig -p | grep -q libgdiplus || faltan="$faltan libgdiplus"
if [ -n "$faltan" ]; then
    apt-get update -q
    DEBIAN_FRONTEND=noninteractive apt-get install -y -q --no-install-recommends $faltan
fi

datos="$PWD/.mariadb"
socket="$datos/mariadb.sock"
if ! mariadb-admin --socket="$socket" ping >/dev/null 2>&1; then
    if [ ! -d "$datos/data/mysql" ]; then
        mkdir -p "$datos/data"
        mariadb-install-db --user=root --datadir="$datos/data" >"$datos/install.log" 2>&1
    fi
    setsid mariadbd --no-defaults --user=root --datadir="$datos/data" --socket="$socket" --port=3307 \
        --bind-address=127.0.0.1 --skip-name-resolve --pid-file="$datos/mariadb.pid" --log-error="$datos/error.log" </dev/null >/dev/null 2>&1 &
    for _ in $(seq 60); do
        mariadb-admin --socket="$socket" ping >/dev/null 2>&1 && break
        sleep 1
    done
fi

mariadb --socket="$socket" -uroot <<'SQL'
CREATE DATABASE IF NOT EXISTS telnotra;
CREATE USER IF NOT EXISTS 'telnotra'@'%' IDENTIFIED BY 'telnotra';
GRANT ALL ON telnotra.* TO 'telnotra'@'%';
SQL
mariadb --socket="$socket" -uroot telnotra < src/Reportes.sql
echo "MariaDB en 127.0.0.1:3307, base telnotra cargada con src/Reportes.sql"
