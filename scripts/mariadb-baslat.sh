#!/usr/bin/env bash
# MariaDB'yi (kurulu değilse kurar) başlatır; merkezkontrol, merkezkontrol_test ve merkezkontrol_ajan_test veritabanlarını ve mk kullanıcısını hazırlar (mk, merkezkontrol_* test veritabanlarını kendisi açar).
set -e
if ! command -v mysqld >/dev/null 2>&1 && [ ! -x /usr/sbin/mariadbd ]; then
  apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q mariadb-server
fi
if ! mysqladmin -uroot ping >/dev/null 2>&1; then
  mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
  (mysqld_safe >/tmp/mysqld.log 2>&1 &)
  for i in $(seq 1 30); do mysqladmin -uroot ping >/dev/null 2>&1 && break; sleep 1; done
fi
mysql -uroot <<'SQL'
CREATE DATABASE IF NOT EXISTS merkezkontrol CHARACTER SET utf8mb4;
CREATE DATABASE IF NOT EXISTS merkezkontrol_test CHARACTER SET utf8mb4;
CREATE DATABASE IF NOT EXISTS merkezkontrol_ajan_test CHARACTER SET utf8mb4;
CREATE USER IF NOT EXISTS 'mk'@'localhost' IDENTIFIED BY 'mk';
CREATE USER IF NOT EXISTS 'mk'@'127.0.0.1' IDENTIFIED BY 'mk';
GRANT ALL ON merkezkontrol.* TO 'mk'@'localhost';
GRANT ALL ON merkezkontrol_test.* TO 'mk'@'localhost';
GRANT ALL ON merkezkontrol_ajan_test.* TO 'mk'@'localhost';
GRANT ALL ON merkezkontrol.* TO 'mk'@'127.0.0.1';
GRANT ALL ON merkezkontrol_test.* TO 'mk'@'127.0.0.1';
GRANT ALL ON merkezkontrol_ajan_test.* TO 'mk'@'127.0.0.1';
GRANT ALL ON `merkezkontrol\_%`.* TO 'mk'@'localhost';
GRANT ALL ON `merkezkontrol\_%`.* TO 'mk'@'127.0.0.1';
GRANT ALL ON `mk\_tatbikat\_%`.* TO 'mk'@'localhost';
GRANT ALL ON `mk\_tatbikat\_%`.* TO 'mk'@'127.0.0.1';
FLUSH PRIVILEGES;
SQL
