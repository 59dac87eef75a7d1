#!/bin/bash
# Stand-in for an install of the watched authentication server (a whole host program, not rebuilt here):
# lays out the files that DSAssist reads (tomcat\conf\server.xml, products.info, das.ini, the service
# programs), a MariaDB data folder with the dualshield database, and the registry values and the two
# services that the server's installer would leave; then starts both services through the
# service-manager stand-in. Usage: setup.sh <install folder, all lower-case> <DSAssist output folder>
# Registry: Mono's (MONO_REGISTRY_PATH moves it).
set -e
DS=$(realpath -m "$1"); BIN=$(realpath "$2")
WIN=${DS//\//\\}                      # the install folder as Windows names it: \opt\dualshield
DB_USER=dualshield DB_PASS=${DS_DB_PASS:-Ds-Stand-in-1}
mkdir -p "$DS"/tomcat/conf "$DS"/tomcat/bin "$DS"/mysql/bin/mariadb "$DS"/jre/bin/server
touch "$DS"/jre/bin/server/jvm.dll
echo "VERSION_DUALSHIELD=5.9.4.0" > "$DS"/products.info
cat > "$DS"/tomcat/conf/server.xml <<XML
<?xml version="1.0" encoding="UTF-8"?>
<Server port="8005" shutdown="SHUTDOWN">
  <GlobalNamingResources>
    <Environment name="dual/domain" type="java.lang.String" value="${DS_FQDN:-ds.$(hostname).local}"/>
    <Environment name="dual/modules/dir" type="java.lang.String" value="$WIN/modules"/>
    <Resource name="jdbc/DasDS" auth="Container" type="javax.sql.DataSource" driverClassName="com.mysql.jdbc.Driver"
      url="jdbc:mysql://127.0.0.1:3306/dualshield?useUnicode=true" username="$DB_USER" password="$DB_PASS"/>
  </GlobalNamingResources>
  <Service name="SSO">
    <Connector port="8071" protocol="HTTP/1.1" SSLEnabled="true"/>
  </Service>
</Server>
XML
[ -f "$DS"/mysql/das.ini ] || cat > "$DS"/mysql/das.ini <<INI
[mysqld]
port=3306
bind-address=0.0.0.0
datadir=${WIN//\\/\\\\}\\\\mysql\\\\data
socket=${WIN//\\/\\\\}\\\\mysql\\\\mysql.sock
lower_case_table_names=1
binlog_format=ROW
skip-name-resolve
INI
# The server's service program: keeps running until it is stopped; found as process "tomcat8". Beside it, ping.py
# answers the server's ping over HTTPS, with a self-signed certificate.
cp -n /bin/sleep "$DS"/tomcat/bin/tomcat8
cp "$(dirname "$0")"/ping.py "$DS"/tomcat/bin/
[ -f "$DS"/tomcat/conf/ping.crt ] || openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=${DS_FQDN:-ds.$(hostname).local}" \
  -keyout "$DS"/tomcat/conf/ping.key -out "$DS"/tomcat/conf/ping.crt 2> /dev/null
printf '#!/bin/sh\nchmod +x "$(dirname "$0")/tomcat8"\npython3 "$(dirname "$0")/ping.py" < /dev/null > /dev/null 2>&1 &\nexec "$(dirname "$0")/tomcat8" infinity\n' > "$DS"/tomcat/bin/tomcat8.exe
# MySQL's service program: MariaDB (found as process "mysqld") on das.ini less the MySQL-only lines, on its socket
# alone; MySQL's clients reach it through translator.py, which listens on das.ini's port.
cp -n /usr/sbin/mariadbd "$DS"/mysql/bin/mariadb/mysqld
cp "$(dirname "$0")"/translator.py "$DS"/mysql/bin/
cat > "$DS"/mysql/bin/mysqld <<'SH'
#!/bin/sh
for a; do case "$a" in --defaults-file=*) ini=$(printf %s "${a#*=}" | tr '\\' '/');; esac; done
sed -e '/relay-log-info-repository/d' -e '/master-info-repository/d' -e 's|\\\\|/|g' -e 's|\\|/|g' "$ini" > "${ini%.ini}.mariadb.ini"
chmod +x "$(dirname "$0")/mariadb/mysqld"
python3 "$(dirname "$0")/translator.py" "${ini%.ini}.mariadb.ini" < /dev/null > /dev/null 2>&1 &
exec "$(dirname "$0")/mariadb/mysqld" --defaults-file="${ini%.ini}.mariadb.ini" --user=root --log-error --skip-networking
SH
# MySQL's client tools, over TCP as on Windows; a Windows path given to them has backslashes.
cat > "$DS"/mysql/bin/mysqldump.exe <<'SH'
#!/bin/sh
for a; do set -- "$@" "$(printf %s "$a" | tr '\\' /)"; shift; done
exec mariadb-dump --protocol=tcp --host=127.0.0.1 --port=3306 "$@"
SH
cat > "$DS"/mysql/bin/mysql.exe <<'SH'
#!/bin/sh
exec mariadb --protocol=tcp --host=127.0.0.1 --port=3306 "$@"
SH
chmod +x "$DS"/tomcat/bin/tomcat8.exe "$DS"/mysql/bin/mysqld "$DS"/mysql/bin/*.exe
# Mono runs a program named by a Windows path (\opt\dualshield\mysql\bin\mysqldump.exe) only when a file of
# that very name lies in the working folder: the service's folder gets one for each MySQL tool.
for tool in mysqldump.exe mysql.exe; do ln -sf "$DS/mysql/bin/$tool" "$BIN/$WIN\\mysql\\bin\\$tool"; done
# No test database and no anonymous users, as in MySQL 5.7 (the translator connects from localhost).
[ -d "$DS"/mysql/data/mysql ] || mariadb-install-db --datadir="$DS"/mysql/data --user=root --auth-root-authentication-method=socket --skip-test-db > /dev/null

# The registry values and services that the server's installer writes, and the services started.
DS_WIN="$WIN" csharp -r:"$BIN"/System.ServiceProcess.dll "$(dirname "$0")"/services.csx
for i in $(seq 60); do mariadb-admin --socket="$DS"/mysql/mysql.sock ping > /dev/null 2>&1 && break; sleep 0.5; done
mariadb --socket="$DS"/mysql/mysql.sock -u root <<SQL
CREATE DATABASE IF NOT EXISTS dualshield;
CREATE USER IF NOT EXISTS '$DB_USER'@'%' IDENTIFIED BY '$DB_PASS';
GRANT ALL PRIVILEGES ON *.* TO '$DB_USER'@'%' WITH GRANT OPTION;
CREATE TABLE IF NOT EXISTS dualshield.users (id INT AUTO_INCREMENT PRIMARY KEY, name VARCHAR(100) NOT NULL);
CREATE TABLE IF NOT EXISTS dualshield.log (id INT AUTO_INCREMENT PRIMARY KEY, msg VARCHAR(255));
-- The cluster's own bookkeeping tables, which destroying a cluster empties.
CREATE TABLE IF NOT EXISTS dualshield.das_db_server (id INT AUTO_INCREMENT PRIMARY KEY, host VARCHAR(100));
CREATE TABLE IF NOT EXISTS dualshield.database_server (id INT AUTO_INCREMENT PRIMARY KEY, host VARCHAR(100));
CREATE TABLE IF NOT EXISTS dualshield.authentication_server (id INT AUTO_INCREMENT PRIMARY KEY, host VARCHAR(100));
CREATE TABLE IF NOT EXISTS dualshield.jvmobservation (id INT AUTO_INCREMENT PRIMARY KEY, server_id INT);
CREATE TABLE IF NOT EXISTS dualshield.server_job (id INT AUTO_INCREMENT PRIMARY KEY, server_id INT);
CREATE TABLE IF NOT EXISTS dualshield.system_job (id INT AUTO_INCREMENT PRIMARY KEY, server_id INT);
SQL
