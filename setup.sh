#!/usr/bin/env bash
# Installs what DbCreatorApp needs (Debian, as root), sets up and starts the Firebird server
# with the sample connection string's database (alias OfflineDb, SYSDBA/masterkey), and starts
# the SQL Server stand-in from stubs/ on 127.0.0.1:1433. Safe to run again.
set -e
cd "$(dirname "$0")"
export DEBIAN_FRONTEND=noninteractive
wait_for_port() { for i in $(seq 100); do (: </dev/tcp/127.0.0.1/$1) 2>/dev/null && return; sleep 0.2; done; }
if ! command -v mono >/dev/null || ! command -v isql-fb >/dev/null || ! command -v xvfb-run >/dev/null; then
    apt-get update -qq
    apt-get install -y -qq mono-complete xvfb xauth firebird3.0-server >/dev/null
fi
conf=/etc/firebird/3.0/databases.conf
db=/var/lib/firebird/3.0/data/offlinedb.fdb
grep -q '^OfflineDb' $conf || echo "OfflineDb = $db" >> $conf
if ! pgrep -x fbguard >/dev/null; then
    echo "create or alter user SYSDBA password 'masterkey';" | isql-fb -q -user SYSDBA /var/lib/firebird/3.0/system/security3.fdb
    /usr/sbin/fbguard -daemon -forever
    wait_for_port 3050
fi
[ -f $db ] || echo "create database 'localhost:OfflineDb' user 'SYSDBA' password 'masterkey' default character set WIN1251;" | isql-fb -q
if ! pgrep -f SqlServerStandIn.dll >/dev/null; then
    dotnet build -v q -nologo stubs/SqlServerStandIn >/dev/null
    mkdir -p /var/lib/sqlserver-standin
    nohup dotnet stubs/SqlServerStandIn/bin/Debug/net10.0/SqlServerStandIn.dll /var/lib/sqlserver-standin \
        >/var/log/sqlserver-standin.log 2>&1 &
    wait_for_port 1433
fi
