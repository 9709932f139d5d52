#!/usr/bin/env bash
# Installs MariaDB when missing, starts it on 127.0.0.1:3306 with mariadb.cnf, gives root the
# password the code uses and loads esquema.sql into webservice44 and webservice43.
set -euo pipefail
aqui=$(cd "$(dirname "$0")" && pwd)
if [ ! -x /usr/sbin/mariadbd ]; then
    apt-get install -y mariadb-server
fi
cp "$aqui/mariadb.cnf" /etc/mysql/mariadb.conf.d/90-webservice.cnf
if mysqladmin --protocol=socket -uroot ping >/dev/null 2>&1; then
    # A server started before the settings were copied is restarted to take them.
    [ "$(mysql --protocol=socket -uroot -N -e 'SELECT @@lower_case_table_names')" = 1 ] || service mariadb restart >/dev/null
else
    service mariadb start >/dev/null 2>&1 || (mysqld_safe --user=mysql >/dev/null 2>&1 &)
    for _ in $(seq 60); do mysqladmin --protocol=socket -uroot ping >/dev/null 2>&1 && break; sleep 1; done
fi
mysql --protocol=socket -uroot <<SQL
ALTER USER 'root'@'localhost' IDENTIFIED VIA mysql_native_password USING PASSWORD('DB_PASSWORD') OR unix_socket;
CREATE USER IF NOT EXISTS 'root'@'127.0.0.1' IDENTIFIED BY 'DB_PASSWORD';
GRANT ALL PRIVILEGES ON *.* TO 'root'@'127.0.0.1' WITH GRANT OPTION;
CREATE DATABASE IF NOT EXISTS webservice44;
CREATE DATABASE IF NOT EXISTS webservice43;
SQL
mysql --protocol=socket -uroot webservice44 < "$aqui/esquema.sql"
mysql --protocol=socket -uroot webservice43 < "$aqui/esquema.sql"
