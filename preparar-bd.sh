#!/usr/bin/env bash
# Installs and starts MariaDB and PostgreSQL on this machine and gives the tests and the example a
# database "dalrazo" and a user "dalrazo" (password "dalrazo") on each.
set -euo pipefail

if ! command -v mariadbd >/dev/null 2>&1 && ! [ -x /usr/sbin/mariadbd ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server >/dev/null
fi
if ! command -v pg_ctlcluster >/dev/null 2>&1; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
fi

service mariadb start >/dev/null || service mariadb status
mariadb -u root <<'SQL'
CREATE DATABASE IF NOT EXISTS dalrazo;
CREATE USER IF NOT EXISTS 'dalrazo'@'localhost' IDENTIFIED BY 'dalrazo';
CREATE USER IF NOT EXISTS 'dalrazo'@'127.0.0.1' IDENTIFIED BY 'dalrazo';
GRANT ALL ON dalrazo.* TO 'dalrazo'@'localhost';
GRANT ALL ON dalrazo.* TO 'dalrazo'@'127.0.0.1';
SQL

v_version=$(ls /usr/lib/postgresql | sort -n | tail -1)
pg_lsclusters -h | grep -q "^$v_version main" || pg_createcluster "$v_version" main >/dev/null
pg_ctlcluster "$v_version" main start >/dev/null 2>&1 || pg_ctlcluster "$v_version" main status >/dev/null
su postgres -c psql >/dev/null <<'SQL'
SELECT 'CREATE ROLE dalrazo LOGIN PASSWORD ''dalrazo''' WHERE NOT EXISTS (SELECT FROM pg_roles WHERE rolname = 'dalrazo')\gexec
SELECT 'CREATE DATABASE dalrazo OWNER dalrazo' WHERE NOT EXISTS (SELECT FROM pg_database WHERE datname = 'dalrazo')\gexec
SQL
echo "MariaDB and PostgreSQL are ready"
