#!/bin/sh
# Installs what the back end needs, loads the database, builds, and serves src/ on http://127.0.0.1:8080
set -e
cd "$(dirname "$0")"
packages="mono-devel mono-fastcgi-server4 nginx-light mariadb-server"
if ! dpkg -s $packages >/dev/null 2>&1; then
	apt-get update
	DEBIAN_FRONTEND=noninteractive apt-get install -y $packages
fi
mysqladmin ping >/dev/null 2>&1 || service mariadb start
mysql < db/schema.sql
dotnet build src
# a running server takes the new build from src/bin by itself
pgrep -f "fastcgi-mono-server4.*$PWD/src" >/dev/null || nohup fastcgi-mono-server4 /applications=/:"$PWD/src" /socket=tcp:127.0.0.1:9000 > fastcgi.log 2>&1 &
nginx -p "$PWD" -c nginx.conf -s reload 2>/dev/null || nginx -p "$PWD" -c nginx.conf
for i in $(seq 120); do
	curl -sf -o /dev/null http://127.0.0.1:8080/contacts.aspx && echo "serving on http://127.0.0.1:8080" && exit 0
	sleep 1
done
echo "the site did not answer: see fastcgi.log and nginx.log" && exit 1
