#!/usr/bin/env bash
# Prepara questa macchina (Debian, da root): pacchetti, la libreria LD_PRELOAD dello stand-in del
# modem, MariaDB avviato su 127.0.0.1, il database smsserver con il suo utente e lo schema.
set -e
cd "$(dirname "$0")"
packages="mono-complete mariadb-server unixodbc odbc-mariadb python3-aiosmtpd gcc"
missing=$(for p in $packages; do dpkg -s "$p" >/dev/null 2>&1 || echo "$p"; done)
if [ -n "$missing" ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y $missing
fi
gcc -shared -fPIC -o stubs/modem/ptyioctl.so stubs/modem/ptyioctl.c -ldl
if ! mariadb-admin ping >/dev/null 2>&1; then
  mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
  (mysqld_safe --bind-address=127.0.0.1 >/dev/null 2>&1 &)
  for i in $(seq 60); do mariadb-admin ping >/dev/null 2>&1 && break; sleep 1; done
fi
mariadb -e "CREATE DATABASE IF NOT EXISTS smsserver;
  CREATE USER IF NOT EXISTS 'smsserver'@'%' IDENTIFIED BY 'smsserver';
  GRANT ALL ON smsserver.* TO 'smsserver'@'%';"
mariadb smsserver < src/schema.sql
